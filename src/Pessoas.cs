/*
 * Tracks every animated character in the ceremony and, each frame, adds its own stage-local offset
 * so people stand on the custom stage's floor, ramps or sides. Atualizar registers new characters
 * and refreshes the stage and model. Aplicar then removes last frame's offset when nothing else
 * moved the transform, computes a target through Passo and Alvo, eases toward it and writes the
 * result back. It then moves the trophy by the captain's offset. Phase names come from the "Scene"
 * tracks of the chosen playing timeline, and Limpar undoes the last offsets and resets all shared
 * static state.
 */
using FM.Graphics.Character;
using FM.Match;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Timeline;
using SI.Anim;
using Unity.Cinemachine;
using Il2CppInterop.Runtime;
using BepInEx;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Random = System.Random;

namespace Trophy3D;

internal static class Pessoas
{
	private static Transform palco;
	private static Modelo3D modelo;
	private static Contexto ctx;
	/// <summary>
	/// Floor object last seen, compared by reference so that a new floor drops the cached context.
	/// </summary>
	private static Superficie chaoVisto;
	private static PlayableDirector diretor;
	/// <summary>
	/// Earliest unscaled time for the next director search, so the search runs at most once per
	/// second.
	/// </summary>
	private static float proxDiretor;
	internal static Transform Taca;
	internal static Vector3 AssentoTaca;
	private static Pessoa capitao;
	private static Vector3 tacaAplicado;
	/// <summary>
	/// Position written to the trophy last frame; it starts far away so the first comparison fails
	/// and nothing is subtracted.
	/// </summary>
	private static Vector3 tacaUltimo = Vector3.one * 999f;
	/// <summary>
	/// Half-width of the central band that side mode leaves untouched; also passed to Limites.
	/// </summary>
	internal const float MeioLivre = 3.4f;
	/// <summary>
	/// Horizontal easing speed in stage units per real second; the vertical speed below is slower.
	/// </summary>
	private const float Velocidade = 3f;
	private const float VelocidadeY = 1.2f;

	/// <summary>
	/// Keyed by the instance ID of the root transform, so each character is registered once.
	/// </summary>
	private static readonly Dictionary<int, Pessoa> lista = new();
	/// <summary>
	/// Per-group counters that give each person a 1-based Indice, which rules match as "players#3".
	/// </summary>
	private static readonly Dictionary<string, int> contagem = new();
	/// <summary>
	/// Phase clips as (name, start, end), sorted by start.
	/// </summary>
	private static readonly List<(string, double, double)> fases = new();
	private static readonly List<Transform> corpos = new();
	private static int corposQuadro = -1;

	internal static Vector3 TacaAplicado => tacaAplicado;
	internal static bool TemCapitao => capitao != null;
	internal static Transform PalcoAtual => palco;
	internal static Modelo3D ModeloAtual => modelo;

	public static float Tempo => diretor != null ? (float)diretor.time : -1f;
	public static float Duracao => diretor != null ? (float)diretor.duration : -1f;

	/// <summary>
	/// Returns the first phase whose [start, end) holds the current time, so with phases (A,0,5)
	/// and (B,5,9) a time of 5 gives "B"; without a director the time is -1 and this is usually
	/// empty.
	/// </summary>
	public static string Fase
	{
		get
		{
			float t = Tempo;
			foreach (var f in fases)
				if (t >= f.Item2 && t < f.Item3)
					return f.Item1;
			return "";
		}
	}

	/// <summary>
	/// Drops the cached context when the stage or floor object changes, and registers only
	/// characters not yet in lista, so indices stay stable until Limpar.
	/// </summary>
	public static void Atualizar(Transform st, Modelo3D m3)
	{
		if (st == null || m3 == null) return;
		if (palco != st || !ReferenceEquals(chaoVisto, m3.Chao))
		{
			chaoVisto = m3.Chao;
			palco = st;
			modelo = m3;
			ctx = null;
		}
		GarantirDiretor();
		foreach (SI.Anim.Character ch in UnityEngine.Object.FindObjectsByType<SI.Anim.Character>(FindObjectsSortMode.None))
		{
			Transform t = ch.RootTransform != null ? ch.RootTransform : ch.transform;
			int id = t.GetInstanceID();
			if (lista.ContainsKey(id)) continue;
			string grupo = Grupo(ch.gameObject);
			contagem.TryGetValue(grupo, out int n);
			contagem[grupo] = n = n + 1;
			lista[id] = new Pessoa
			{
				T = t, Grupo = grupo, Nome = ch.gameObject.name, Indice = n,
				UltimoPosto = t.position + Vector3.one * 999f,
			};
		}
	}

	/// <summary>
	/// Referees are tested first against the whole lowercased hierarchy path, so a "Player3D" under
	/// a referee parent counts as a referee; the prefix tests are case-sensitive.
	/// </summary>
	private static string Grupo(GameObject go)
	{
		string nome = go.name;
		string caminho = Caminho(go.transform).ToLowerInvariant();
		if (caminho.Contains("referee") || caminho.Contains("official") || caminho.Contains("linesman") || nome.StartsWith("Referee"))
			return "referees";
		if (nome.StartsWith("Player3D")) return "players";
		if (nome.StartsWith("Manager")) return "managers";
		if (nome.StartsWith("NonMatchPerson")) return "suits";
		return "others";
	}

	// A timeline da cerimônia: a que está tocando, preferindo a de troféu, depois a mais longa.
	private static void AcharDiretor()
	{
		PlayableDirector melhor = null;
		double nota = 0d;
		foreach (var pd in UnityEngine.Object.FindObjectsByType<PlayableDirector>(FindObjectsSortMode.None))
		{
			if (pd.state != PlayState.Playing || pd.playableAsset == null) continue;
			bool trofeu = pd.playableAsset.name.Contains("Trophy", StringComparison.OrdinalIgnoreCase);
			// A trophy asset gets 1000 added, so a 20 s trophy timeline (1020) beats a 600 s other
			// one; because of the strict comparison the first wins a tie, and a zero-length
			// non-trophy timeline is never picked.
			double n = pd.duration + (trofeu ? 1000 : 0);
			if (n > nota)
			{
				nota = n;
				melhor = pd;
			}
		}
		if (melhor == null) return;
		// Keeping the same director also keeps its phase list.
		if (diretor != null && melhor.GetInstanceID() == diretor.GetInstanceID()) return;
		diretor = melhor;
		fases.Clear();
		try
		{
			var tl = diretor.playableAsset.TryCast<TimelineAsset>();
			for (int i = 0; tl != null && i < tl.outputTrackCount; i++)
			{
				var trilha = tl.GetOutputTrack(i);
				// Only output tracks with "Scene" in the name (case-sensitive) supply phases; an
				// exception stops the parse silently and keeps the phases added before it.
				if (trilha == null || !trilha.name.Contains("Scene")) continue;
				foreach (var clip in trilha.clips)
					fases.Add((clip.displayName, clip.start, clip.end));
			}
			fases.Sort((a, b) => a.Item2.CompareTo(b.Item2));
		}
		catch { }
	}

	/// <summary>
	/// Rebuilt at most once per frame unless empty; the same list instance is returned and cleared
	/// on the next rebuild.
	/// </summary>
	internal static List<Transform> Corpos()
	{
		if (corposQuadro == Time.frameCount && corpos.Count > 0) return corpos;
		corposQuadro = Time.frameCount;
		corpos.Clear();
		foreach (var p in lista.Values)
			if (p.T != null)
				corpos.Add(p.T);
		return corpos;
	}

	/// <summary>
	/// Start of the earliest phase whose name contains the fragment, ignoring case, or null when
	/// none does.
	/// </summary>
	public static float? InicioFase(string parte)
	{
		foreach (var f in fases)
			if (f.Item1 != null && f.Item1.Contains(parte, StringComparison.OrdinalIgnoreCase))
				return (float)f.Item2;
		return null;
	}

	/// <summary>
	/// Searches again only while there is no director or no phases.
	/// </summary>
	public static void GarantirDiretor()
	{
		if ((diretor == null || fases.Count == 0) && Time.unscaledTime >= proxDiretor)
		{
			proxDiretor = Time.unscaledTime + 1f;
			AcharDiretor();
		}
	}

	internal static bool EhCapitao(Transform t) => capitao != null && capitao.T == t;

	public static void Aplicar()
	{
		if (palco == null || lista.Count == 0) return;
		Config cfg = modelo?.Gente;
		Superficie chao = modelo?.Chao;
		float t = Tempo;
		// Capped at 0.1 s, so a frame hitch moves a person at most 0.3 units sideways.
		float dtReal = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
		string fase = Fase;
		// Config or floor replaced by the model means the cached limits are stale.
		if (ctx != null && (!ReferenceEquals(ctx.Cfg, cfg) || !ReferenceEquals(ctx.Chao, chao)))
			ctx = null;
		if (ctx == null && cfg != null && chao != null)
		{
			ctx = new Contexto
			{
				Cfg = cfg, Chao = chao, PisoFm = modelo.PisoFm, Escala = modelo.Escala,
				FolgaLados = modelo.FolgaLados, EsconderPodio = modelo.EsconderPodio,
			};
			chao.Limites(MeioLivre, out ctx.MeiaLargura, out ctx.ZMin, out ctx.ZMax);
		}
		// The captain is searched only once the timeline reports a phase not containing "p1", and
		// is kept until Limpar.
		if (capitao == null && Taca != null && fase.Length > 0 && !fase.Contains("p1", StringComparison.OrdinalIgnoreCase))
			AcharCapitao();
		foreach (var p in lista.Values)
		{
			if (p.T == null) continue;
			Vector3 pos = p.T.position;
			// Se ninguém mexeu desde o último quadro, a base é a posição sem o nosso deslocamento.
			Vector3 baseMundo = (pos - p.UltimoPosto).sqrMagnitude < 1e-08f ? pos - p.Aplicado : pos;
			Vector3 local = palco.InverseTransformPoint(baseMundo);
			Passo(ctx, p, local, t, fase, Time.deltaTime, dtReal);
			// With no offset now or before, nothing is written, and the far-away marker makes next
			// frame take the position as it is.
			if (p.Local.sqrMagnitude < 1e-08f && p.Aplicado.sqrMagnitude < 1e-08f)
			{
				p.UltimoPosto = pos + Vector3.one * 999f;
			}
			else
			{
				// Local is in stage space, so TransformVector applies the stage's rotation and
				// scale.
				Vector3 desl = palco.TransformVector(p.Local);
				Vector3 novo = baseMundo + desl;
				p.T.position = novo;
				p.Aplicado = desl;
				p.UltimoPosto = novo;
			}
		}
		MoverTaca(false, t, fase);
	}

	private static void MoverTaca(bool linha, float t, string fase)
	{
		if (Taca == null) return;
		Vector3 pos = Taca.position;
		Vector3 baseMundo = (pos - tacaUltimo).sqrMagnitude < 1e-08f ? pos - tacaAplicado : pos;
		// The trophy follows the captain's applied world offset plus its seat offset.
		Vector3 desl = (capitao != null && capitao.T != null ? capitao.Aplicado : Vector3.zero) + AssentoTaca;
		if (desl.sqrMagnitude < 1e-08f && tacaAplicado.sqrMagnitude < 1e-08f)
		{
			tacaUltimo = pos + Vector3.one * 999f;
			return;
		}
		Taca.position = baseMundo + desl;
		tacaAplicado = desl;
		tacaUltimo = Taca.position;
	}

	// O jogador mais perto da taça, em planta, e abaixo dela: quem a ergue.
	private static void AcharCapitao()
	{
		Vector3 taca = Taca.position;
		// About 0.8 units squared: the player must be within 0.8 in plan and more than 0.9 below
		// the trophy, measured from the unshifted base.
		float melhor = 0.8f * 0.8f;
		Pessoa achado = null;
		foreach (var p in lista.Values)
		{
			if (p.T == null || p.Grupo != "players") continue;
			Vector3 pos = p.T.position - p.Aplicado;
			float dx = pos.x - taca.x;
			float dz = pos.z - taca.z;
			float d2 = dx * dx + dz * dz;
			if (d2 < melhor && taca.y - pos.y > 0.9f)
			{
				melhor = d2;
				achado = p;
			}
		}
		if (achado == null) return;
		capitao = achado;
		// The flag makes Alvo ignore rule offsets for the captain, so the captain and the trophy
		// stay together.
		achado.Capitao = true;
	}

	/// <summary>
	/// Subtracts an offset only where the transform still sits where this code put it; errors per
	/// person are swallowed so one destroyed object does not stop the rest.
	/// </summary>
	public static void Limpar()
	{
		foreach (var p in lista.Values)
		{
			try
			{
				if (p.T != null && (p.T.position - p.UltimoPosto).sqrMagnitude < 1e-08f)
					p.T.position -= p.Aplicado;
			}
			catch { }
		}
		try
		{
			if (Taca != null && (Taca.position - tacaUltimo).sqrMagnitude < 1e-08f)
				Taca.position -= tacaAplicado;
		}
		catch { }
		tacaAplicado = Vector3.zero;
		tacaUltimo = Vector3.one * 999f;
		Taca = null;
		AssentoTaca = Vector3.zero;
		lista.Clear();
		contagem.Clear();
		ctx = null;
		corpos.Clear();
		corposQuadro = -1;
		palco = null;
		modelo = null;
		diretor = null;
		fases.Clear();
		capitao = null;
	}

	/// <summary>
	/// Builds the full "root/.../name" hierarchy path.
	/// </summary>
	private static string Caminho(Transform t)
	{
		string s = t.name;
		for (Transform p = t.parent; p != null; p = p.parent)
			s = p.name + "/" + s;
		return s;
	}

	internal static void Passo(Contexto c, Estado p, Vector3 l, float t, string fase, float dtJogo, float dtReal)
	{
		// A base that moved more than 1.5 units in plan (2.25 squared) since last frame counts as
		// a teleport, and Local snaps to the target instead of easing.
		bool salto = new Vector2(l.x - p.BaseLocal.x, l.z - p.BaseLocal.z).sqrMagnitude > 2.25f;
		p.BaseLocal = l;
		Vector3 alvo = c != null && c.Cfg != null && c.Chao != null ? Alvo(c, p, l, t, fase, dtJogo) : Vector3.zero;
		if (salto) p.Local = alvo;
		// Rise of the raw floor since last frame; unlimited on the first sample.
		float subida = float.IsNaN(p.PisoBrutoAnt) ? float.MaxValue : Math.Max(0f, p.PisoBruto - p.PisoBrutoAnt);
		// A growing lift raises Local.y at once, limited by the raw floor rise: lift 0 to 0.4 with
		// the floor up 0.25 from Local.y 0 gives 0.25, and the easing below adds the rest.
		if (p.SobePiso > p.PisoAnt)
			p.Local.y = Math.Min(p.Local.y + Math.Min(p.SobePiso - p.PisoAnt, subida), Math.Max(alvo.y, p.Local.y));
		p.PisoAnt = p.SobePiso;
		p.PisoBrutoAnt = p.PisoBruto;
		Vector2 xz = Vector2.MoveTowards(new Vector2(p.Local.x, p.Local.z), new Vector2(alvo.x, alvo.z), Velocidade * dtReal);
		p.Local = new Vector3(xz.x, Mathf.MoveTowards(p.Local.y, alvo.y, VelocidadeY * dtReal), xz.y);
	}

	private static Vector3 Alvo(Contexto c, Estado p, Vector3 l, float t, string fase, float dt)
	{
		Config cfg = c.Cfg;
		Superficie chao = c.Chao;
		// Mode defaults to the group's mode; the first matching rule wins and may override it.
		string modo = cfg.Modos.TryGetValue(p.Grupo, out var m0) ? m0 : "none";
		Vector3 desloc = Vector3.zero;
		p.RegraN = -1;
		for (int i = 0; i < cfg.Regras.Count; i++)
		{
			Regra r = cfg.Regras[i];
			if (!Bate(r, p, l, t, fase)) continue;
			p.RegraN = i;
			if (r.Modo != null) modo = r.Modo;
			desloc = p.Capitao ? Vector3.zero : r.Desloc;
			// Mirrored rules flip the x offset for people on the negative side.
			if (r.Espelhar && l.x < 0f) desloc.x = -desloc.x;
			break;
		}
		p.Modo = modo;
		p.SobePiso = 0f;
		Vector3 h = Vector3.zero;
		if (modo == "side")
		{
			float ax0 = Math.Abs(l.x);
			// People beyond the free band but within half-width plus 0.3 and the z range plus 0.3
			// are pushed outward, for example by 6 - 3.4 + 1 = 3.6 with half-width 6 and side gap
			// 1.
			if (ax0 > MeioLivre && ax0 <= c.MeiaLargura + 0.3f && l.z >= c.ZMin - 0.3f && l.z <= c.ZMax + 0.3f)
				h.x = Math.Sign(l.x) * (c.MeiaLargura - MeioLivre + c.FolgaLados);
		}
		else if (modo == "floor")
		{
			float baixo = chao.Chao;
			// Second level for stepping, for example the floor plus 0.43 / 2 = 0.215 at scale 2.
			float alto = chao.Chao + c.PisoFm / (c.Escala > 0f ? c.Escala : 1f);
			// Vertical speed; 99 with no previous sample, so the first frame never counts as
			// quiet.
			float vy = !float.IsNaN(p.YAnt) && dt > 0f ? Math.Abs(l.y - p.YAnt) / dt : 99f;
			bool quieto = vy < 0.3f;
			p.YAnt = l.y;
			float passo = float.IsNaN(p.XzAnt.x) ? 0f : (new Vector2(l.x, l.z) - p.XzAnt).magnitude;
			// A step over 1.5 units in one frame is a teleport, not walking.
			bool pulo = passo > 1.5f;
			bool andando = dt > 0f && passo / dt > 0.3f && !pulo;
			float ax = andando ? (l.x - p.XzAnt.x) / passo : 0f;
			float az = andando ? (l.z - p.XzAnt.y) / passo : 0f;
			p.XzAnt = new Vector2(l.x, l.z);
			// Snaps y to the lower or upper level within 0.06, else NaN.
			float nivel = Math.Abs(l.y - baixo) < 0.06f ? baixo : Math.Abs(l.y - alto) < 0.06f ? alto : float.NaN;
			// Quiet time at a level; after 0.15 s, or on a teleport onto a level, that level
			// becomes the animation floor, and the first sample picks the nearer level by the
			// midpoint.
			p.Pousado = quieto && !float.IsNaN(nivel) ? p.Pousado + dt : 0f;
			if (p.Pousado >= 0.15f || pulo && !float.IsNaN(nivel))
				p.ChaoAnim = nivel;
			else if (float.IsNaN(p.ChaoAnim))
				p.ChaoAnim = l.y < (baixo + alto) / 2f ? baixo : alto;
			// Foot height is the live y only while walking with little vertical speed inside the
			// level range; otherwise it is the settled level.
			float pe = andando && vy < 1f && l.y > baixo - 0.06f && l.y < alto + 0.06f ? l.y : p.ChaoAnim;
			float piso = chao.AlturaRampa(l.x, l.z, out bool naRampaFm);
			float dif = piso - pe;
			p.PisoBruto = piso;
			if (dt > 0f)
			{
				if (pulo)
				{
					// Walk-start tracking: cleared on teleport or after 0.3 s standing, and set
					// while walking to the point where the walk began.
					p.InicioAndar = new Vector2(float.NaN, float.NaN);
					p.ParadoT = 0f;
				}
				else if (andando)
				{
					p.ParadoT = 0f;
					if (float.IsNaN(p.InicioAndar.x))
						p.InicioAndar = new Vector2(l.x - ax * passo, l.z - az * passo);
				}
				else
				{
					p.ParadoT += dt;
					if (p.ParadoT > 0.3f)
						p.InicioAndar = new Vector2(float.NaN, float.NaN);
				}
				bool andouBastante = !float.IsNaN(p.InicioAndar.x) && (new Vector2(l.x, l.z) - p.InicioAndar).sqrMagnitude >= 0.36f;
				float aqui = chao.Altura(l.x, l.z);
				bool Alto(float d) => chao.Altura(l.x + ax * d, l.z + az * d) > aqui + 0.05f;
				// On a ramp only after walking at least 0.6 units (0.36 squared) with the floor
				// 0.3 or 0.6 ahead or behind more than 0.05 above the floor here.
				p.NaRampa = andando & andouBastante && (Alto(0.3f) || Alto(0.6f) || Alto(-0.3f) || Alto(-0.6f));
			}
			// The off-ramp floor height is sampled again only after moving 0.3 units (0.09
			// squared) or teleporting, so small steps don't change it.
			if (pulo || float.IsNaN(p.PontoPiso.x) || (new Vector2(l.x, l.z) - p.PontoPiso).sqrMagnitude >= 0.09f)
			{
				p.PontoPiso = new Vector2(l.x, l.z);
				p.PisoParado = chao.AlturaDentro(l.x, l.z);
			}
			if (!p.NaRampa)
			{
				piso = p.PisoParado;
				dif = piso - pe;
			}
			// Lifts between 0.02 and SobeMax are stored in SobePiso for Passo's immediate rise.
			if (dif > 0.02f && dif < cfg.SobeMax)
			{
				h.y = p.SobePiso = dif;
			}
			else if (dif < -0.02f && dif > -0.5f && cfg.Desce && c.EsconderPodio)
			{
				// Stepping down needs Desce and EsconderPodio, a drop under 0.5, and either the
				// ramp flag or a foot more than 0.2 above the lower level.
				if (naRampaFm || pe > baixo + 0.2f)
					h.y = dif;
			}
		}
		// The group's extra height applies in every mode, including "none".
		if (cfg.Alturas.TryGetValue(p.Grupo, out float extra))
			h.y += extra;
		return h + desloc;
	}

	private static bool Bate(Regra r, Estado p, Vector3 l, float t, string fase)
	{
		string quem = r.Quem;
		// "who" matches "all", the group, "group#index" or the exact object name.
		bool casa = quem == "all" || quem == p.Grupo || quem == $"{p.Grupo}#{p.Indice}" || quem == p.Nome;
		if (!casa) return false;
		// The time window is ignored when there is no director and the time is negative.
		if (t >= 0f && (t < r.De || t > r.Ate)) return false;
		if (!string.IsNullOrEmpty(r.Fase) && !fase.Contains(r.Fase, StringComparison.OrdinalIgnoreCase)) return false;
		// Bounds are inclusive; mirrored rules test |x|, so one rule covers both sides.
		float x = r.Espelhar ? Math.Abs(l.x) : l.x;
		return x >= r.XMin && x <= r.XMax && l.z >= r.ZMin && l.z <= r.ZMax;
	}

	// Junta um ajuste ao palco: "people" e "peopleHeight" chave a chave, "peopleRules" na frente, o resto substitui.
	internal static void JuntarAjuste(JsonObject ajuste, JsonObject stage)
	{
		if (stage == null || ajuste == null) return;
		foreach (var kv in ajuste.ToList())
		{
			if (kv.Value == null) continue;
			// Deep copy by serialising and parsing, so stage and ajuste never share nodes.
			JsonNode copia = JsonNode.Parse(kv.Value.ToJsonString());
			if ((kv.Key == "people" || kv.Key == "peopleHeight") && copia is JsonObject obj && stage[kv.Key] is JsonObject destino)
			{
				foreach (var item in obj.ToList())
				{
					// A JsonNode can have only one parent, so it is removed from the copy before
					// being added.
					obj.Remove(item.Key);
					destino[item.Key] = item.Value;
				}
				continue;
			}
			if (kv.Key == "peopleRules" && copia is JsonArray arr && stage["peopleRules"] is JsonArray regras)
			{
				int i = 0;
				foreach (var n in arr.ToList())
				{
					arr.Remove(n);
					// Inserted at the front in their own order, so they win because the first
					// matching rule applies.
					regras.Insert(i++, n);
				}
				continue;
			}
			// Other keys, or these keys when the stage lacks a matching object or array, replace
			// the value whole.
			stage[kv.Key] = copia;
		}
	}

	/// <summary>
	/// Aplicado is the world offset added last frame, and UltimoPosto is the position written with
	/// it.
	/// </summary>
	private class Pessoa : Estado { public Transform T; public Vector3 Aplicado; public Vector3 UltimoPosto; }
	internal class Regra
	{
		public string Quem;
		public string Fase;
		/// <summary>
		/// Open bounds by default, so a rule without "from", "to", "x" or "z" matches everywhere
		/// and always.
		/// </summary>
		public float De = float.MinValue, Ate = float.MaxValue, XMin = float.MinValue, XMax = float.MaxValue, ZMin = float.MinValue, ZMax = float.MaxValue;
		public string Modo;
		public Vector3 Desloc;
		public bool Espelhar = true;
	}
	internal class Config
	{
		/// <summary>
		/// Default mode per group; JSON "people" entries overwrite single keys.
		/// </summary>
		public readonly Dictionary<string, string> Modos = new()
			{ ["players"] = "floor", ["managers"] = "floor", ["referees"] = "side", ["suits"] = "side", ["others"] = "side" };
		public readonly List<Regra> Regras = new();
		public float SobeMax = 1.3f;
		// Desloca cada grupo na vertical, sem mexer nos outros.
		public readonly Dictionary<string, float> Alturas = new();
		public bool Desce = true;
		public readonly List<(string Nome, float? MinAltura, float? Perto, bool? OcultarQuandoBloqueia)> Tomadas = new();
		public float CameraAltura, CameraPerto;
		public bool CameraPropria;
		public float[] Fotos;
		public bool? FestaCores, FestaFogos;
		public static Config De(JsonObject doc)
		{
			var c = new Config();
			if (doc?["people"] is JsonObject people)
				foreach (var kv in people)
				{
					if (kv.Value is not null)
						c.Modos[kv.Key] = ((string)kv.Value ?? "none").ToLowerInvariant();
				}
			c.SobeMax = (float?)doc?["peopleLiftMax"] ?? c.SobeMax;
			if (doc?["peopleHeight"] is JsonObject ph)
				foreach (var kv in ph)
					try { if (kv.Value is not null) c.Alturas[kv.Key] = (float)kv.Value; } catch { }
			c.Desce = (bool?)doc?["peopleStepDown"] ?? c.Desce;
			if (doc?["camera"] is JsonObject cam)
			{
				// The presence of "camera" alone marks the camera as configured.
				c.CameraPropria = true;
				c.CameraAltura = (float?)cam["minHeight"] ?? 0f;
				c.CameraPerto = (float?)cam["hideNear"] ?? 0f;
				if (cam["shots"] is JsonArray shots)
					foreach (var sh in shots)
						if (sh is JsonObject o && (string)o["name"] is { Length: > 0 } nome)
							c.Tomadas.Add((nome, (float?)o["minHeight"], (float?)o["hideNear"], (bool?)o["hideBlocking"]));
			}
			if (doc?["photos"] is JsonArray ph2)
			{
				var vs = new List<float>();
				foreach (var n in ph2)
					try { vs.Add((float)n); } catch { }
				// Photo times that are not numbers are dropped, and the rest are sorted ascending.
				vs.Sort();
				c.Fotos = vs.ToArray();
			}
			if (doc?["party"] is JsonObject party)
			{
				c.FestaCores = (bool?)party["clubColours"];
				c.FestaFogos = (bool?)party["fireworks"];
			}
			if (doc?["peopleRules"] is JsonArray rules)
				foreach (var n in rules)
					if (n is JsonObject o && o["who"] is not null)
					{
						var r = new Regra
						{
							Quem = (string)o["who"], Fase = (string)o["phase"],
							De = (float?)o["from"] ?? float.MinValue, Ate = (float?)o["to"] ?? float.MaxValue,
							Modo = ((string)o["mode"])?.ToLowerInvariant(),
						};
						if (o["x"] is JsonArray xs && xs.Count >= 2)
						{
							r.XMin = (float)xs[0];
							r.XMax = (float)xs[1];
						}
						if (o["z"] is JsonArray zs && zs.Count >= 2)
						{
							r.ZMin = (float)zs[0];
							r.ZMax = (float)zs[1];
						}
						if (o["offset"] is JsonArray off && off.Count >= 3)
							r.Desloc = new Vector3((float)off[0], (float)off[1], (float)off[2]);
						r.Espelhar = (bool?)o["mirror"] ?? true;
						c.Regras.Add(r);
					}
			return c;
		}
	}
	/// <summary>
	/// State carried across frames for one person; NaN marks a value with no previous sample yet.
	/// </summary>
	internal class Estado
	{
		public string Grupo, Nome;
		public int Indice;
		public bool Capitao;
		public Vector3 Local;
		public Vector3 BaseLocal;
		public string Modo = "";
		public float SobePiso;
		public float PisoAnt, PisoBruto, PisoBrutoAnt = float.NaN;
		public float Pousado, ChaoAnim = float.NaN;
		public float YAnt = float.NaN;
		public int RegraN = -1;
		public Vector2 InicioAndar = new(float.NaN, float.NaN);
		public Vector2 PontoPiso = new(float.NaN, float.NaN);
		public bool NaRampa;
		public Vector2 XzAnt = new(float.NaN, float.NaN);
		public float ParadoT;
		public float PisoParado;
	}
	/// <summary>
	/// Built once per config and floor pair; the model's values replace these defaults when it is
	/// created.
	/// </summary>
	internal class Contexto
	{
		public Config Cfg;
		public Superficie Chao;
		public float MeiaLargura, ZMin, ZMax;
		public float PisoFm = 0.43f;
		public float Escala = 1f;
		public float FolgaLados = 1f;
		public bool EsconderPodio = true;
	}
}
