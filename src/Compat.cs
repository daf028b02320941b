using Il2CppInterop.Runtime.InteropTypes;

namespace BrineRo;

internal static class Compat
{
    /// <summary>The IL2CPP cast: the object as a T, or null when it is not one.</summary>
    public static T As<T>(Il2CppObjectBase obj) where T : Il2CppObjectBase => obj?.TryCast<T>();
}
