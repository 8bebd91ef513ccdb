// Stand-in for Il2CppInterop's Il2CppObjectBase and Il2CppSystem.Object (the managed wrappers of Il2Cpp objects).
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000000;
        public IntPtr Pointer { get; private set; }

        public Il2CppObjectBase() { Pointer = NewPointer(); }

        private static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            throw new InvalidCastException("Can't cast object of type " + GetType().Name + " to type " + typeof(T).Name);
        }

        // A memberwise copy with a pointer of its own (used by Object.Instantiate).
        internal Il2CppObjectBase CopyWithNewPointer()
        {
            var c = (Il2CppObjectBase)MemberwiseClone();
            c.Pointer = NewPointer();
            return c;
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }
}
