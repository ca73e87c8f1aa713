// The module's native types, as unmanaged structs.

/// <summary>
/// A gcroot of SupCoreMain: one GCHandle slot.
/// </summary>
internal unsafe struct CoreHandle
{
    internal void* handle;
}

/// <summary>
/// A gcroot of the load error message: one GCHandle slot.
/// </summary>
internal unsafe struct MessageHandle
{
    internal void* handle;
}

internal struct LanguageSupport
{
    internal MessageHandle message;
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

internal struct tagRECT
{
    internal int left, top, right, bottom;
}

internal unsafe struct _EXCEPTION_POINTERS
{
    internal void* ExceptionRecord;
    internal void* ContextRecord;
}

/// <summary>
/// 32-bit BGRA pixels, 4:4:4; pitch is the distance in bytes from one row to the next.
/// </summary>
internal unsafe struct Image444
{
    internal void* data;
    internal int width, height, pitch;
}
