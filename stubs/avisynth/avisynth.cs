// Stand-in for the Avisynth 2.5 header (interface version 3): the host's types as unmanaged
// structs, with only what the plugin calls. A C++ virtual becomes a function pointer that the
// implementing side fills in; it takes the object first, and a returned object by a pointer after it.
// Compiled into the plugin and into the host stand-in (AvsHost).
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal unsafe struct AVSValue
{
    // 'c' clip, 'b' bool, 's' string, 'a' array, 'v' void (not given).
    [FieldOffset(0)] internal short dataType;
    [FieldOffset(8)] internal IClip* clip;
    [FieldOffset(8)] internal bool boolean;
    [FieldOffset(8)] internal sbyte* @string;
    [FieldOffset(8)] internal AVSValue* array;
}

internal unsafe struct VideoInfo
{
    internal const int CS_BGR32 = 1 << 28 | 1 << 1;
    internal int width, height;
    internal uint fps_numerator, fps_denominator;
    internal int pixel_type;
}

internal unsafe struct IClip
{
    internal delegate*<IClip*, PVideoFrame*, int, IScriptEnvironment*, PVideoFrame*> GetFrame;
    internal delegate*<IClip*, int> GetVersion;
    internal delegate*<IClip*, int, int, void> SetCacheHints;
    internal delegate*<IClip*, void> Destroy;
    internal VideoInfo* vi;
}

internal unsafe struct PClip
{
    internal IClip* p;
}

/// <summary>
/// An RGB32 frame's rows run bottom-up: data holds the picture's last row.
/// </summary>
internal unsafe struct VideoFrame
{
    internal byte* data;
    internal int pitch, row_size, height;
}

internal unsafe struct PVideoFrame
{
    internal VideoFrame* p;
}

internal struct GenericVideoFilter
{
    internal IClip clip;
    internal PClip child;
    internal VideoInfo vi;
}

internal unsafe struct IScriptEnvironment
{
    internal delegate*<IScriptEnvironment*, sbyte*, void> ThrowError;
    internal delegate*<IScriptEnvironment*, sbyte*, sbyte*, delegate*<AVSValue*, AVSValue*, void*, IScriptEnvironment*, AVSValue*>, void*, void> AddFunction;
    internal delegate*<IScriptEnvironment*, PVideoFrame*, bool> MakeWritable;
}
