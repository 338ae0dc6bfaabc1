// Stand-in for Il2CppInterop (the runtime's wrappers of IL2CPP types and arrays): plain managed types.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Returns a managed System.Type here, where Il2CppInterop returns an Il2CppSystem.Type.
        /// </summary>
        public static Type Of<T>() { return typeof(T); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items; }
        public int Length { get { return _items.Length; } }
        public T this[int index] { get { return _items[index]; } set { _items[index] = value; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)_items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }
}
