// Stand-in for the IL2CPP bridge (Il2CppInterop.Runtime and the Il2CppSystem wrappers), which can't be had
// here. Every object gets a unique non-zero Pointer when made; a view type built from a pointer
// (new ITransitEntity(ptr)) reads the object that already has that pointer.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new Dictionary<IntPtr, Il2CppObjectBase>();
        private static long _last;

        public IntPtr Pointer { get; }

        protected Il2CppObjectBase()
        {
            Pointer = new IntPtr(++_last);
            Objects[Pointer] = this;
        }

        /// <summary>A view of the object that already has this pointer.</summary>
        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        /// <summary>The object that was made with this pointer, or null.</summary>
        internal static Il2CppObjectBase Resolve(IntPtr pointer)
        {
            return Objects.TryGetValue(pointer, out Il2CppObjectBase obj) ? obj : null;
        }

        /// <summary>The object behind the pointer when it is a T, a view when T is a view type that the
        /// object provides, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            Il2CppObjectBase target = Resolve(Pointer);
            if (target is T same) return same;
            if (target is Il2CppScheduleOne.Management.ITransitHost && typeof(T) == typeof(Il2CppScheduleOne.Management.ITransitEntity))
                return (T)(object)new Il2CppScheduleOne.Management.ITransitEntity(Pointer);
            return null;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppSystem.Object
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) { _items = items; }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppReferenceArray<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }

        public static implicit operator Il2CppStringArray(string[] items) => new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type : Object
    {
        public Type(System.Type managed) { Managed = managed; }

        public System.Type Managed { get; }
    }

    public class Action : Object
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public void Clear() => _items.Clear();
    }
}
