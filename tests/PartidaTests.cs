using FM.Graphics.Props;
using Trophy3D;
using Xunit;

namespace Testes;

public class PartidaTests : Base
{
    [Fact]
    public void APartidaDaCompeticaoEscolheOPacote()
    {
        Competicao("1234 - Copa", ("trophy.json", "{}"), ("trophy.mesh", Caixa(0.3f, 0.6f, 0.3f)));
        Iniciar();
        new BallManager().LoadBallAssets(1234);
        Assert.Equal("Copa", Vigia.Atual?.Nome);
    }
}
