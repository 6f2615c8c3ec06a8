/*
 * Stand-in for Il2CppInterop and the game's Il2CppSystem types. No IL2CPP runtime here: every
 * "native" object is the managed object itself, and the arrays wrap a managed array.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr ptr) { }
        /// <summary>
        /// This is a plain managed "as" cast. Il2CppInterop checks the native class and returns a
        /// new wrapper object.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        // O delegate gerenciado vira o tipo de delegate "Il2Cpp", com o mesmo alvo e metodo.
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Stands for the namespace Il2CppInterop.Runtime.Injection, imported by src but not called.</summary>
    public class MarcaDoNamespace { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] itens;
        protected Il2CppArrayBase(T[] a) { itens = a; }
        public int Length => itens.Length;
        public T this[int i] { get => itens[i]; set => itens[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)itens).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => itens.GetEnumerator();
        /// <summary>
        /// This returns the wrapped array itself, not a copy, so writes through it reach the
        /// wrapper. Il2CppInterop copies the elements into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.itens;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] a) : base(a) { }
        /// <summary>
        /// This wraps the caller's array without copying. Il2CppInterop copies into native memory,
        /// so later edits to the source array don't show there.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] a) : base(a) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] a) : base(a) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }
    }

    public class Type : Object
    {
        internal readonly System.Type Gerenciado;
        public Type(System.Type t) { Gerenciado = t; }
        public string Name => Gerenciado.Name;
    }

    public delegate void Action<T1, T2>(T1 a, T2 b);
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> itens = new();
        public int Count => itens.Count;
        public T this[int i] { get => itens[i]; set => itens[i] = value; }
        public void Add(T item) => itens.Add(item);
    }
}
