/*
 * Before a game camera renders, this code may lift it to the stage floor height plus a clearance
 * and re-aim it at the same point. It also switches off the renderers of bodies near the camera or
 * on the line to the trophy. After that same camera renders, it puts back the saved transform and
 * switches those renderers on again. Antes and Depois share mexida, posOriginal, rotOriginal and
 * escondidos, so each lift and hide lasts only one camera render. Ligar must run once to subscribe
 * both handlers, and Limpar resets the caches for each scene. The active Cinemachine virtual
 * camera name read here chooses the settings for each shot.
 */
using System;
using System.Collections.Generic;
using FM.Match;
using Il2CppInterop.Runtime;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace Trophy3D;

// Tira a regia de camera do caminho da taca e do elenco. A camera 3D e cinematica e,
// ao seguir, pode acabar abaixo do chao do palco ou atras de alguem do elenco.
// O mod corrige dentro do palco, sem mexer em nada do jogo: o Unity renderiza a camera.
// ANTES, empurra a camera principal para cima quando ela fica abaixo do chao do palco
// mais a folga. DEPOIS (endCameraRendering, que roda por camera),
// desfaz so esse deslocamento e mantem o rig no mesmo lugar.
// So mexe em cameras de jogo. Tambem esconde por um quadro os corpos perto da camera
// ou entre ela e a taca. Os corpos saem de Pessoas.Corpos().
// Os avisos sao limitados para nao encher o log.
internal static class Cameras
{
    /// <summary>
    /// Guards Ligar so the two handlers are subscribed at most once, however often it is called.
    /// </summary>
    static bool ligado;
    static Camera mexida; // Camera principal com o corpo deslocado para cima no frame corrente.
    static Vector3 posOriginal;
    static Quaternion rotOriginal;
    /// <summary>
    /// Shared by both handlers: each lift and each caught exception adds one, and a warning is
    /// logged only while the count is under five; Limpar sets it back to zero.
    /// </summary>
    static int avisos;
    internal static bool Ativa; // Desligada em menu e retorno.
    internal static string Nome = ""; // Nome da virtual camera da tela 3D.
    internal static Camera Ultima; // Ultima camera com cerebro lida.

    /// <summary>
    /// Only renderers this code switched off itself; the !forceRenderingOff check keeps renderers
    /// that were already hidden out of the list, so Depois never shows them.
    /// </summary>
    static readonly List<Renderer> escondidos = new();
    /// <summary>
    /// Keyed by instance id; Limpar empties it, so ids from an earlier scene cannot map to old
    /// renderer arrays.
    /// </summary>
    static readonly Dictionary<int, Renderer[]> partes = new(); // Cache dos renderers por corpo.

    public static void Ligar()
    {
        if (ligado) return;
        // ConvertDelegate wraps the managed method in an Il2Cpp Action so the engine's event can
        // call it.
        RenderPipelineManager.beginCameraRendering += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(new Action<ScriptableRenderContext, Camera>(Antes));
        RenderPipelineManager.endCameraRendering += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(new Action<ScriptableRenderContext, Camera>(Depois));
        ligado = true;
    }

    public static void Limpar()
    {
        partes.Clear();
        avisos = 0;
        cerebros.Clear();
        Nome = "";
        Ultima = null;
    }

    // Nome e Ultima saem do cerebro Cinemachine da camera. O callback roda por
    // camera, por isso o cerebro fica em cache por id e o nome so e lido uma vez
    // por quadro.
    static readonly Dictionary<int, CinemachineBrain> cerebros = new();
    static int quadroNome = -1;

    /// <summary>
    /// Only the first camera in a frame that has a CinemachineBrain sets Nome and Ultima. A camera
    /// without one returns before quadroNome is stamped, so a later camera in the same frame can
    /// still be read. Its null lookup is cached, so GetComponent is not repeated for it.
    /// </summary>
    static void LerNome(Camera cam)
    {
        if (quadroNome == Time.frameCount) return;
        int id = cam.GetInstanceID();
        if (!cerebros.TryGetValue(id, out var brain))
            cerebros[id] = brain = cam.GetComponent<CinemachineBrain>();
        if (brain == null) return;
        quadroNome = Time.frameCount;
        Ultima = cam;
        string nome = "";
        // If reading the active virtual camera throws, the name stays empty, and no shot override
        // can match it.
        try { nome = brain.ActiveVirtualCamera?.Name ?? ""; }
        catch { }
        if (nome == Nome) return;
        Nome = nome;
    }

    // ANTES: sobe a camera que ficou abaixo do chao do palco e esconde quem esta na frente.
    // Cada tomada pode ter altura e distancia proprias da config da cena.
    static void Antes(ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            // Scene-view, preview and reflection cameras are skipped, so only the game view is
            // ever moved or has bodies hidden.
            if (!Ativa || cam == null || cam.cameraType != CameraType.Game) return;
            LerNome(cam);

            // O palco e o chao saem do modelo atual.
            var palco = Pessoas.PalcoAtual;
            var cena = Pessoas.ModeloAtual?.Gente;
            var chao = Pessoas.ModeloAtual?.Chao;
            if (palco == null || cena == null || chao == null) return;
            if (!Plugin.CamLigada.Value) return;

            // A tomada da config da cena decide; as configs do mod so preenchem o que ela nao traz.
            float folga = cena.CameraPropria ? cena.CameraAltura : Plugin.CamAltura.Value;
            float perto = cena.CameraPropria ? cena.CameraPerto : Plugin.CamPerto.Value;
            bool frente = Plugin.CamFrente.Value;
            // The first shot whose fragment appears in the active camera name wins, and its null
            // fields keep the earlier value. Example: Nome "CM_Podium_Wide", fragment "podium"
            // with altura 1.5 and the rest null gives folga 1.5 and leaves perto and frente
            // unchanged.
            foreach (var (trecho, altura, pertoTomada, frenteTomada) in cena.Tomadas)
            {
                if (!Nome.Contains(trecho, StringComparison.OrdinalIgnoreCase)) continue;
                folga = altura ?? folga;
                perto = pertoTomada ?? perto;
                frente = frenteTomada ?? frente;
                break;
            }

            var cam3d = cam.transform;
            Vector3 pos = cam3d.position;
            if (folga > 0f)
            {
                // The floor is sampled in stage-local space at the camera's local x,z and turned
                // back into world Y. Example: floor at world y 2 and folga 0.5 give chaoY 2.5, so
                // a camera at y 1.9 is raised to 2.5.
                var lp = palco.InverseTransformPoint(pos);
                float chaoY = palco.TransformPoint(
                    new Vector3(lp.x, chao.Altura(lp.x, lp.z), lp.z)).y + folga;
                if (pos.y < chaoY)
                {
                    // The aim point is 8 units ahead, or the trophy's distance along the view axis
                    // when the trophy is more than 1 unit in front. After the lift the camera
                    // tilts towards that same point.
                    Vector3 olha = cam3d.forward;
                    Vector3 alvo = pos + olha * 8f;
                    var taca = Pessoas.Taca;
                    if (taca != null)
                    {
                        float no = Vector3.Dot(taca.position - pos, olha);
                        if (no > 1f) alvo = pos + olha * no; // Olhando a taca: os olhos param nela.
                    }
                    mexida = cam; // Antes do Set; se a Unity reentrar nesse encadeamento, o Depois ainda volta o transform salvo.
                    posOriginal = pos;
                    rotOriginal = cam3d.rotation;
                    Vector3 novo = new(pos.x, chaoY, pos.z);
                    cam3d.SetPositionAndRotation(novo, Quaternion.LookRotation(alvo - novo, Vector3.up));
                    // The checks below measure from the lifted position, which is where the frame
                    // is actually drawn from.
                    pos = novo;
                    avisos++;
                }
            }

            // Corpos perto da camera apagam por um quadro.
            if (perto > 0f)
            {
                var forward = cam3d.forward;
                foreach (var corpo in Pessoas.Corpos())
                {
                    var p = corpo.position;
                    // The test point on a body is the height nearest the camera, kept between 0.2
                    // and 1.8 above its pivot. Example: with the camera at y 3 and the body at y
                    // 0, the point is at 1.8.
                    float h = Mathf.Clamp(pos.y, p.y + 0.2f, p.y + 1.8f);
                    var ate = new Vector3(p.x, h, p.z) - pos;
                    if (ate.magnitude > perto) continue;
                    // Skips bodies whose offset has a dot product below -0.3 with forward; bodies
                    // beside or slightly behind the camera within range are still hidden.
                    if (Vector3.Dot(ate, forward) < -0.3f) continue;
                    int id = corpo.GetInstanceID();
                    if (!partes.TryGetValue(id, out var rs))
                        partes[id] = rs = (Renderer[])corpo.GetComponentsInChildren<Renderer>();
                    foreach (var r in rs) if (r != null && !r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                        escondidos.Add(r);
                    }
                }
            }

            // Corpos entre a camera e a taca apagam tambem.
            var taca2 = Pessoas.Taca;
            if (frente && taca2 != null)
            {
                var raio = taca2.position - pos;
                float soma = raio.magnitude;
                // Example: trophy 5 units away and CamFrenteDist 10 give corte 4.2. Bodies in the
                // last 0.8 before the trophy are never hidden.
                float corte = Mathf.Min(Plugin.CamFrenteDist.Value, soma - 0.8f);
                if (soma > 1f && corte > 0f)
                {
                    var eixo = raio / soma;
                    foreach (var corpo in Pessoas.Corpos())
                    {
                        // O capitao fica sempre visivel.
                        if (Pessoas.EhCapitao(corpo)) continue;
                        var p = corpo.position;
                        bool entra = false;
                        // Samples heights 0.3, 0.9 and 1.5 above the pivot. A body blocks if a
                        // sample lies between 0.3 and corte along the axis and within 0.4 of it
                        // (squared 0.16).
                        for (float h = 0.3f; h < 2f && !entra; h += 0.6f)
                        {
                            var ate = p + Vector3.up * h - pos;
                            float no = Vector3.Dot(ate, eixo);
                            if (no < 0.3f || no > corte) continue;
                            if ((ate - eixo * no).sqrMagnitude < 0.4f * 0.4f) entra = true;
                        }
                        if (!entra) continue;
                        int id = corpo.GetInstanceID();
                        if (!partes.TryGetValue(id, out var rs))
                            partes[id] = rs = (Renderer[])corpo.GetComponentsInChildren<Renderer>();
                        foreach (var r in rs) if (r != null && !r.forceRenderingOff)
                        {
                            r.forceRenderingOff = true;
                            escondidos.Add(r);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An exception here can leave mexida set, but Depois still restores the saved
            // transform.
            if (avisos++ < 5) Plugin.L.LogWarning("camera: " + e.Message);
        }
    }

    // DEPOIS: desfaz so a subida, sem SetParent, para nao desalinhar cerebro
    // nem offsets. Os corpos escondidos voltam no mesmo frame.
    static void Depois(ScriptableRenderContext ctx, Camera cam)
    {
        try
        {
            // Restores only when the end event belongs to the camera that was lifted; other
            // cameras ending leave it in place.
            if (mexida != null && mexida == cam)
            {
                mexida.transform.SetPositionAndRotation(posOriginal, rotOriginal);
                mexida = null;
            }
            // This runs after any camera ends, so hidden bodies come back before the next camera
            // renders.
            foreach (var r in escondidos)
                if (r != null) r.forceRenderingOff = false;
            escondidos.Clear();
        }
        catch (Exception e)
        {
            if (avisos++ < 5) Plugin.L.LogWarning("camera: " + e.Message);
        }
    }
}
