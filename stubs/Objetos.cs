/*
 * Stand-in for the engine's object model (UnityEngine): Object with Unity's null after Destroy,
 * GameObject, Component, Behaviour, MonoBehaviour and Transform with its parent chain. Objects
 * are kept in creation order for the Find calls and the scene report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        private static int ultimoId;
        internal static readonly List<Object> Vivos = new();
        private readonly int id = ++ultimoId;
        private bool destruido;
        public Object() { Vivos.Add(this); }
        /// <summary>
        /// The pointer is ignored: a new object is made and registered, whereas Il2CppInterop's
        /// pointer constructor wraps the native object the pointer names.
        /// </summary>
        public Object(IntPtr ptr) : this() { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        internal virtual bool Vivo => !destruido;

        /// <summary>
        /// Destruction happens at once here, so the object compares equal to null on the very next
        /// line; Unity's Destroy waits until the end of the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o != null) o.Destruir(); }
        public static void DontDestroyOnLoad(Object o) { }   // nao ha troca de cena aqui
        internal virtual void Destruir() { destruido = true; Vivos.Remove(this); }

        // Componentes vivos de objetos ativos, na ordem de criacao.
        public static Il2CppReferenceArray<T> FindObjectsByType<T>(FindObjectsSortMode modo) where T : Object =>
            Vivos.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || !a.Vivo, bn = b is null || !b.Vivo;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Componentes = new();
        private bool ativo = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string nome) { name = nome; transform = new Transform(); Prender(transform); }

        public bool activeSelf => ativo;
        public bool activeInHierarchy => ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool v) => ativo = v;

        private void Prender(Component c) { c.gameObject = this; Componentes.Add(c); }

        /// <summary>
        /// Unity runs Awake and OnEnable inside AddComponent and Start before the first Update;
        /// this stub sends none of those, so only Update and LateUpdate from the frame loop ever
        /// run.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            // Como o Il2CppInterop: o construtor de IntPtr quando o tipo tiver um.
            var ptr = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = ptr != null ? (T)ptr.Invoke(new object[] { IntPtr.Zero }) : (T)Activator.CreateInstance(typeof(T), true);
            Prender(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Componentes.OfType<T>().FirstOrDefault(c => c != null);

        internal IEnumerable<T> Descendentes<T>(bool inativos) where T : Component
        {
            if (!inativos && !activeInHierarchy) yield break;
            foreach (var c in Componentes.OfType<T>()) if (c != null) yield return c;
            foreach (var f in transform.Filhos.ToList())
                foreach (var c in f.gameObject.Descendentes<T>(inativos)) yield return c;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            new Il2CppReferenceArray<T>(Descendentes<T>(includeInactive).ToArray());
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
            Descendentes<T>(includeInactive).FirstOrDefault();

        internal override void Destruir()
        {
            foreach (var f in transform.Filhos.ToList()) f.gameObject.Destruir();
            foreach (var c in Componentes.ToList()) c.Destruir();
            transform.SetParent(null, false);
            base.Destruir();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }
        internal override bool Vivo => base.Vivo && gameObject is not null && gameObject.Vivo;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        internal override void Destruir() { gameObject?.Componentes.Remove(this); base.Destruir(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }

        // Update e LateUpdate sao achados pelo nome, como faz o motor.
        private static readonly Dictionary<(Type, string), MethodInfo> metodos = new();
        internal void Chamar(string nome)
        {
            var chave = (GetType(), nome);
            if (!metodos.TryGetValue(chave, out var m))
                metodos[chave] = m = GetType().GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {GetType().Name}.{nome}: {e.InnerException}"); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Filhos = new();
        private Transform pai;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => pai;
        public int childCount => Filhos.Count;
        public Transform GetChild(int i) => Filhos[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, esc = lossyScale;
            Quaternion rot = rotation;
            pai?.Filhos.Remove(this);
            pai = p;
            p?.Filhos.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var pe = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(esc.x / pe.x, esc.y / pe.y, esc.z / pe.z);
        }

        public Vector3 position
        {
            get => pai != null ? pai.TransformPoint(localPosition) : localPosition;
            set => localPosition = pai != null ? pai.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => pai != null ? pai.rotation * localRotation : localRotation;
            set => localRotation = pai != null ? Quaternion.Inverse(pai.rotation) * value : value;
        }
        public Vector3 lossyScale => pai != null ? Vector3.Scale(pai.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return pai != null ? pai.TransformPoint(l) : l;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(localRotation) * ((pai != null ? pai.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var l = localRotation * Vector3.Scale(localScale, v);
            return pai != null ? pai.TransformVector(l) : l;
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
    }
}
