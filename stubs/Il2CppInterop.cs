// Stand-in for Il2CppInterop, the bridge between an IL2CPP game and managed plug-ins. Here every
// object is managed already: a pointer is a number unique to the object, a cast is a managed cast,
// and an injected type is created through its (IntPtr) constructor once it is registered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _lastPointer = 0x10000;

        public Il2CppObjectBase() : this(NewPointer()) { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; internal set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _lastPointer, 16);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppObjectExtensions
    {
        /// <summary>The object's type as the game's runtime names it.</summary>
        public static Type GetIl2CppType(this Il2CppObjectBase obj) => obj.GetType();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));

        internal static bool IsTypeRegisteredInIl2Cpp(Type type) => _registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppObjectBase, IEnumerable<T> where T : Il2CppObjectBase
    {
        readonly T[] _items;

        public Il2CppReferenceArray(long size) => _items = new T[size];
        public Il2CppReferenceArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
