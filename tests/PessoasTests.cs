/*
 * Tests the placement of people on a stage. It covers parsing their config, matching rules by who,
 * time, phase, position and mirror, and lifting onto or stepping down from platforms. It also
 * covers pushing people beside the deck outwards, moving towards the target over steps and merging
 * an adjustment into stage JSON. Ctx builds a 10 × 5 floor with a 0.5 m back deck and its limits.
 * Alvo runs one Pessoas.Passo for a fresh state and returns where it ends.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Trophy3D;
using UnityEngine;
using Xunit;

namespace Testes;

public class PessoasTests : Base
{
    private static JsonObject Json(string s) => (JsonObject)JsonNode.Parse(s);

    /// <summary>O chao de um palco de 10 x 5 m em 0, com um deque de 0.5 m atras (z 1 a 2.5).</summary>
    private static Pessoas.Contexto Ctx(string json)
    {
        LeitorMalha.Ler(T3dm(Bloco(10f, 0.3f, 5f, -0.3f), Bloco(10f, 0.5f, 1.5f, 0f, z0: 1.75f)), "p", true, out var v, out _, out _, out _, out var t, out _);
        // The context gets the parsed config and the walk floor; the following Limites call with
        // Pessoas.MeioLivre fills the half-width and z range that the side push uses.
        var c = new Pessoas.Contexto { Cfg = Pessoas.Config.De(Json(json)), Chao = Superficie.De(v, t, 0f) };
        c.Chao.Limites(Pessoas.MeioLivre, out c.MeiaLargura, out c.ZMin, out c.ZMax);
        return c;
    }

    private static Vector3 Alvo(Pessoas.Contexto c, string quem, float x, float z, float y = 0f, float t = 5f, string fase = "p1", bool capitao = false)
    {
        // A name such as players#2 gives group players and index 2; without # the index is 1.
        var grupo = quem.Split('#')[0];
        var e = new Pessoas.Estado { Grupo = grupo, Nome = quem, Indice = quem.Contains('#') ? int.Parse(quem.Split('#')[1]) : 1, Capitao = capitao };
        // Each call starts from a new Estado, and with these arguments one call already reaches
        // the target, as the exact offsets in the asserts show.
        Pessoas.Passo(c, e, new Vector3(x, y, z), t, fase, 1f / 30, 10f);
        return e.Local;
    }

    [Fact]
    public void AConfigDasPessoasLeModosAlturasCameraFotosEFesta()
    {
        var c = Pessoas.Config.De(Json("""{"people":{"players":"SIDE","suits":null},"peopleLiftMax":0.8,"peopleHeight":{"players":0.1,"x":"a"},"peopleStepDown":false,"camera":{"minHeight":2,"shots":[{"name":"wide","hideBlocking":false},{"minHeight":1}]},"photos":[3,"x",1],"party":{"fireworks":false}}"""));
        // Modes are lowercased, a null mode reads as side and a missing group keeps its default;
        // the non-numeric height is dropped.
        Assert.Equal(("side", "side", "floor"), (c.Modos["players"], c.Modos["suits"], c.Modos["managers"]));
        Assert.Equal((0.8f, false), (c.SobeMax, c.Desce));
        Assert.Equal(0.1f, c.Alturas.Single(a => a.Key == "players").Value);
        Assert.Single(c.Alturas);
        Assert.Equal((true, 2f, 0f), (c.CameraPropria, c.CameraAltura, c.CameraPerto));
        // The shot without a name is dropped.
        Assert.Equal(("wide", (float?)null, (float?)null, (bool?)false), c.Tomadas.Single());
        // Photo times drop non-numbers and come out sorted: [3, "x", 1] becomes [1, 3].
        Assert.Equal(new[] { 1f, 3f }, c.Fotos);
        Assert.Equal(((bool?)null, (bool?)false), (c.FestaCores, c.FestaFogos));
        // A null config gives defaults: no own camera, lift up to 1.3, step-down on and side for
        // referees.
        var vazia = Pessoas.Config.De(null);
        Assert.Equal((false, 1.3f, true, "side"), (vazia.CameraPropria, vazia.SobeMax, vazia.Desce, vazia.Modos["referees"]));
    }

    [Fact]
    public void AsRegrasCasamQuemTempoFaseLimitesEEspelho()
    {
        var c = Ctx("""{"people":{"players":"none","referees":"none","managers":"none"},"peopleRules":[{"who":"players#2","offset":[1,0,0]},{"who":"Manager_0","from":5,"to":10,"offset":[0,0,1]},{"who":"all","phase":"P2","x":[1,2],"offset":[0,0,2]},{"who":"players","mirror":false,"x":[-3,-1],"offset":[0,0,3]},{"who":"referees","x":[1,2],"z":[-3,-1],"offset":[0.5,0,0]}]}""");
        // players#2 takes the first rule even where the phase P2 rule also matches, and the
        // captain is not matched by it.
        Assert.Equal(new Vector3(1, 0, 0), Alvo(c, "players#2", 0f, 0f));
        Assert.Equal(new Vector3(1, 0, 0), Alvo(c, "players#2", 1.5f, -2f, fase: "p2"));
        Assert.Equal(Vector3.zero, Alvo(c, "players#2", 0f, 0f, capitao: true));
        Assert.Equal(Vector3.zero, Alvo(c, "players#1", 0f, 0f));
        // Manager_0's window 5..10 includes 10 and excludes 12, while a time of -1 still matches.
        Assert.Equal(new Vector3(0, 0, 1), Alvo(c, "Manager_0", 0f, 0f, t: 10f));
        Assert.Equal(Vector3.zero, Alvo(c, "Manager_0", 0f, 0f, t: 12f));
        Assert.Equal(new Vector3(0, 0, 1), Alvo(c, "Manager_0", 0f, 0f, t: -1f));
        // Phase P2 matches the phase cena_p2 and not p1.
        Assert.Equal(new Vector3(0, 0, 2), Alvo(c, "players#1", 2f, -2f, fase: "cena_p2"));
        Assert.Equal(Vector3.zero, Alvo(c, "players#1", 2f, -2f));
        // With mirror false the x range [-3, -1] matches only on the negative side; x 2 gave
        // nothing above.
        Assert.Equal(new Vector3(0, 0, 3), Alvo(c, "players#1", -2f, -2f));
        // Mirroring is on by default, so the referee rule for x 1..2 also applies at x -1.5 with
        // its x offset negated; z -1 is inside the range and z 0 is not.
        Assert.Equal(new Vector3(-0.5f, 0, 0), Alvo(c, "referees#1", -1.5f, -2f));
        Assert.Equal(new Vector3(0.5f, 0, 0), Alvo(c, "referees#1", 1.5f, -1f));
        Assert.Equal(Vector3.zero, Alvo(c, "referees#1", 1.5f, 0f));
    }

    [Fact]
    public void NoChaoSobeAoDequeDesceDoPodioDoJogoENoLadoSaiParaFora()
    {
        var c = Ctx("""{"peopleHeight":{"referees":0.05}}""");
        // At the deck's centre, z 1.75, a player is lifted 0.5 m onto it; on the floor the height
        // stays 0.
        Assert.Equal(0.5f, Alvo(c, "players#1", 0f, 1.75f).y, 3);
        Assert.Equal(0f, Alvo(c, "players#1", 0f, 0f).y, 3);
        // De pe no podio do jogo (0.43) onde o palco tem chao em 0: desce.
        Assert.Equal(-0.43f, Alvo(c, "players#1", 0f, 0f, y: 0.43f).y, 3);
        // Step-down turned off, a lift maximum of 0.4 under the 0.5 deck, or a visible podium each
        // cancel the change.
        Assert.Equal(0f, Alvo(Ctx("""{"peopleStepDown":false}"""), "players#1", 0f, 0f, y: 0.43f).y, 3);
        Assert.Equal(0f, Alvo(Ctx("""{"peopleLiftMax":0.4}"""), "players#1", 0f, 1.75f).y, 3);
        c.EsconderPodio = false;
        Assert.Equal(0f, Alvo(c, "players#1", 0f, 0f, y: 0.43f).y, 3);
        // Ao lado do deque: para fora, 5 - 3.4 + 1; a altura do grupo vale em qualquer modo.
        Assert.Equal(new Vector3(2.6f, 0.05f, 0f), Alvo(c, "referees#1", 4.5f, 1.5f));
        Assert.Equal(new Vector3(-2.6f, 0.05f, 0f), Alvo(c, "referees#1", -4.5f, 1.5f));
        // At z -1.5, away from the deck, or at x 3, inside the free middle of 3.4, only the group
        // height applies.
        Assert.Equal(new Vector3(0f, 0.05f, 0f), Alvo(c, "referees#1", 4.5f, -1.5f));
        Assert.Equal(new Vector3(0f, 0.05f, 0f), Alvo(c, "referees#1", 3f, 1.5f));
    }

    [Fact]
    public void OPassoAnimaAteOAlvoMasSaltaNumTeleporte()
    {
        var c = Ctx("""{"people":{"players":"none"},"peopleRules":[{"who":"all","offset":[1,0,0]}]}""");
        var e = new Pessoas.Estado { Grupo = "players", Nome = "p", Indice = 1 };
        // Towards an offset of 1 m, one call moves 0.3 m with these arguments.
        Pessoas.Passo(c, e, Vector3.zero, 5f, "", 0.1f, 0.1f);
        Assert.Equal(0.3f, e.Local.x, 4);
        // A 3 m jump of the input position counts as a teleport, and the state snaps to the
        // target.
        Pessoas.Passo(c, e, new Vector3(0f, 0f, 3f), 5f, "", 0.1f, 0.1f);
        Assert.Equal(new Vector3(1, 0, 0), e.Local);
        // With a null context the target is zero, and the state steps back 0.3 m to 0.7.
        Pessoas.Passo(null, e, new Vector3(0f, 0f, 3f), 5f, "", 0.1f, 0.1f);
        Assert.Equal(0.7f, e.Local.x, 4);
    }

    [Fact]
    public void OAjusteJuntaPessoasChaveAChaveRegrasNaFrenteEORestoSubstitui()
    {
        var palco = Json("""{"people":{"players":"floor","managers":"side"},"peopleRules":[{"who":"a"}],"scale":2}""");
        // The people object merges key by key, the adjustment's rules go before the stage's, and
        // other keys such as scale are replaced or added.
        Pessoas.JuntarAjuste(Json("""{"people":{"players":"side"},"peopleRules":[{"who":"b"},{"who":"c"}],"scale":3,"peopleHeight":{"x":1}}"""), palco);
        Assert.Equal("""{"people":{"players":"side","managers":"side"},"peopleRules":[{"who":"b"},{"who":"c"},{"who":"a"}],"scale":3,"peopleHeight":{"x":1}}""", palco.ToJsonString());
        // A null adjustment leaves the stage JSON as it was.
        Pessoas.JuntarAjuste(null, palco);
        Assert.Contains("\"scale\":3", palco.ToJsonString());

        // When the root of adjust.json is not an object, Ajustes.De returns null with false and a
        // non-null value with true.
        File.WriteAllText(Path.Combine(Raiz, "adjust.json"), "[1]");
        Ajustes.Ler();
        Assert.Null(Ajustes.De("x", false));
        Assert.NotNull(Ajustes.De("x", true));
        // Unparsable JSON is logged with the file name and also yields null.
        File.WriteAllText(Path.Combine(Raiz, "adjust.json"), "{");
        Ajustes.Ler();
        Assert.Null(Ajustes.De("x", false));
        Assert.Contains("adjust.json:", Log.ToString());
    }
}
