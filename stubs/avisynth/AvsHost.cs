// Stand-in for Avisynth, the host program: it plays Avisynth's part and no more. It loads the plugin
// by path and calls its AvisynthPluginInit2 as Avisynth calls the exported function, calls the
// registered function on a black 640x360 RGB32 clip at 25 fps, checks GetVersion, passes
// SetCacheHints, takes one frame, writes it as a PNG and destroys the clip. A script error is
// printed as "error: ..." with exit code 1.
// AvsHost <plugin.dll> <file.sup> <frame> <out.png> [forcedOnly] [swapCbCr]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

public static unsafe class AvsHost
{
    private class AvisynthError : Exception
    {
        public AvisynthError(string message) : base(message)
        {
        }
    }

    private static delegate*<AVSValue*, AVSValue*, void*, IScriptEnvironment*, AVSValue*> function;
    private static void* functionData;

    private static void ThrowError(IScriptEnvironment* env, sbyte* message)
    {
        throw new AvisynthError(new string(message));
    }

    private static void AddFunction(IScriptEnvironment* env, sbyte* name, sbyte* parameters, delegate*<AVSValue*, AVSValue*, void*, IScriptEnvironment*, AVSValue*> apply, void* userData)
    {
        function = apply;
        functionData = userData;
    }

    /// <summary>
    /// The source's frames are made for each call, so they are writable as they are.
    /// </summary>
    private static bool MakeWritable(IScriptEnvironment* env, PVideoFrame* frame)
    {
        return false;
    }

    /// <summary>
    /// The source clip: a new opaque black frame each time.
    /// </summary>
    private static PVideoFrame* BlackFrame(IClip* c, PVideoFrame* result, int n, IScriptEnvironment* env)
    {
        VideoFrame* frame = (VideoFrame*)NativeMemory.AllocZeroed((nuint)sizeof(VideoFrame));
        frame->pitch = frame->row_size = c->vi->width * 4;
        frame->height = c->vi->height;
        frame->data = (byte*)NativeMemory.Alloc((nuint)(frame->pitch * frame->height));
        new Span<uint>(frame->data, frame->pitch / 4 * frame->height).Fill(0xFF000000);
        result->p = frame;
        return result;
    }

    private static AVSValue Flag(string[] args, int index)
    {
        return args.Length > index
            ? new AVSValue { dataType = (short)'b', boolean = bool.Parse(args[index]) }
            : new AVSValue { dataType = (short)'v' };
    }

    public static int Main(string[] args)
    {
        IScriptEnvironment env = new IScriptEnvironment { ThrowError = &ThrowError, AddFunction = &AddFunction, MakeWritable = &MakeWritable };
        VideoInfo vi = new VideoInfo { width = 640, height = 360, fps_numerator = 25, fps_denominator = 1, pixel_type = VideoInfo.CS_BGR32 };
        IClip source = new IClip { GetFrame = &BlackFrame, vi = &vi };
        try
        {
            MethodInfo init = Assembly.LoadFrom(args[0]).GetType("Module1").GetMethod("AvisynthPluginInit2", BindingFlags.Static | BindingFlags.NonPublic);
            ((delegate*<IScriptEnvironment*, sbyte*>)init.MethodHandle.GetFunctionPointer())(&env);
            AVSValue* arg = stackalloc AVSValue[4];
            arg[0] = new AVSValue { dataType = (short)'c', clip = &source };
            arg[1] = new AVSValue { dataType = (short)'s', @string = (sbyte*)Marshal.StringToHGlobalAnsi(args[1]) };
            arg[2] = Flag(args, 4);
            arg[3] = Flag(args, 5);
            AVSValue arguments = new AVSValue { dataType = (short)'a', array = arg };
            AVSValue result;
            function(&result, &arguments, functionData, &env);
            IClip* clip = result.clip;
            if (clip->GetVersion(clip) != 3)
            {
                throw new AvisynthError("the plugin's interface version is not 3");
            }
            clip->SetCacheHints(clip, 0, 0);
            PVideoFrame frame;
            clip->GetFrame(clip, &frame, int.Parse(args[2]), &env);
            using (Bitmap bitmap = new Bitmap(vi.width, vi.height, frame.p->pitch, PixelFormat.Format32bppRgb, (IntPtr)frame.p->data))
            {
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
                bitmap.Save(args[3], ImageFormat.Png);
            }
            clip->Destroy(clip);
            return 0;
        }
        catch (AvisynthError e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }
}
