/*
 * Stand-in for what the renderer would show: the scene report. It prints the live GameObjects as
 * a tree (name, active, world position), each renderer with its mesh, bounds and materials, each
 * reflection probe, each camera's last render record, and the meshes still in memory.
 */
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Relatorio
    {
        public static string Cena()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== cena: quadro {Time.frameCount}, {Time.time:F2} s ==");
            foreach (var go in Object.Vivos.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                Objeto(sb, go, 0);
            var malhas = Object.Vivos.OfType<Mesh>().Select(m => m.name).ToList();
            sb.AppendLine($"malhas na memoria ({malhas.Count}): {string.Join(", ", malhas)}");
            return sb.ToString();
        }

        private static void Objeto(StringBuilder sb, GameObject go, int nivel)
        {
            var pre = new string(' ', nivel * 2);
            sb.AppendLine($"{pre}{go.name} [{(go.activeSelf ? "ativo" : "inativo")}] {go.transform.position}");
            foreach (var c in go.Componentes)
            {
                if (c is Renderer r)
                {
                    var m = r.GetComponent<MeshFilter>()?.sharedMesh;
                    var malha = m == null ? "" : $" malha '{m.name}' {m.vertexCount} vertices{(m.TemCores ? $" ({m.VisiveisPorCor} com alfa > 0)" : "")}, limites {r.bounds}";
                    sb.AppendLine($"{pre}  {r.GetType().Name} {(r.enabled ? "ligado" : "desligado")}{(r.forceRenderingOff ? " forceRenderingOff" : "")}{malha}");
                    foreach (var mat in (Material[])r.sharedMaterials)
                        sb.AppendLine(mat == null ? $"{pre}    (sem material)" : $"{pre}    material '{mat.name}' shader '{mat.shader?.name}' " +
                            string.Join(" ", mat.Valores.Select(v => $"{v.Key}={(v.Value is Texture t ? "'" + t.name + "'" : v.Value)}")));
                }
                else if (c is ReflectionProbe p)
                    sb.AppendLine($"{pre}  ReflectionProbe {(p.enabled ? "ligada" : "desligada")} intensidade {p.intensity:F2} textura '{p.customBakedTexture?.name}'");
                else if (c is Camera cam && cam.UltimoRender is { } reg)
                    sb.AppendLine($"{pre}  Camera: render do quadro {reg.Quadro} em {reg.Posicao} rotacao {reg.Rotacao}; desenhou {reg.Desenhados.Count(x => x != null)}, " +
                        $"pulou (forceRenderingOff): {string.Join(", ", reg.Pulados.Where(x => x != null).Select(x => x.name).Distinct())}");
                else if (c is ParticleSystem ps)
                    sb.AppendLine($"{pre}  ParticleSystem startColor {ps.main.startColor.mode} {ps.main.startColor.m_ColorMin} {ps.main.startColor.m_ColorMax}");
                else if (c is VFX.VisualEffect vfx)
                    sb.AppendLine($"{pre}  VisualEffect '{vfx.visualEffectAsset?.name}' " + string.Join(" ", vfx.Valores.Select(v =>
                        $"{v.Key}={(v.Value is Gradient g ? string.Join("/", ((GradientColorKey[])g.colorKeys).Select(k => k.color)) : v.Value)}")));
                else if (c is Behaviour b)
                    sb.AppendLine($"{pre}  {b.GetType().Name} {(b.enabled ? "ligado" : "desligado")}");
                else if (c is LODGroup l)
                    sb.AppendLine($"{pre}  LODGroup {(l.enabled ? "ligado" : "desligado")}");
            }
            foreach (var f in go.transform.Filhos) Objeto(sb, f.gameObject, nivel + 1);
        }
    }
}
