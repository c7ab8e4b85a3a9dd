// Stand-in for Il2CppInterop, which wraps the game's Il2Cpp objects: each object has a pointer of its
// own, and casts are checked.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _last;
        public System.IntPtr Pointer { get; } = new(++_last);
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;
        public Il2CppStructArray(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }
}
