// Stand-in for Il2CppInterop's arrays and delegate conversion, and the Il2CppSystem types the mod uses (List, Action, Guid).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Elements live in the managed T[] handed to the constructor, and that array is kept by
    /// reference rather than copied, whereas Il2CppInterop's arrays wrap memory owned by the IL2CPP
    /// runtime.
    /// </summary>
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate
            => d == null ? null : (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppSystem
{
    public class Action : Object
    {
        private readonly System.Action _d;
        public Action(System.Action d) { _d = d; }
        public void Invoke() => _d?.Invoke();
        public static implicit operator Action(System.Action d) => d == null ? null : new Action(d);
    }

    public class Action<T> : Object
    {
        private readonly System.Action<T> _d;
        public Action(System.Action<T> d) { _d = d; }
        public void Invoke(T arg) => _d?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> d) => d == null ? null : new Action<T>(d);
    }

    public struct Guid : IEquatable<Guid>
    {
        private readonly System.Guid _g;
        public Guid(System.Guid g) { _g = g; }
        public static Guid NewGuid() => new Guid(System.Guid.NewGuid());
        public override string ToString() => _g.ToString();
        public bool Equals(Guid o) => _g == o._g;
        public override bool Equals(object o) => o is Guid g && Equals(g);
        public override int GetHashCode() => _g.GetHashCode();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
        public T[] ToArray() => base.ToArray();
    }
}
