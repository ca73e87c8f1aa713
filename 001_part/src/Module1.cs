/*
 * Runs the load and unload bookkeeping of a mixed native and managed module, and supplies small
 * helpers for a video filter host. Initialize adds this app domain to AppDomainCount and stores a
 * failure message in a GCHandle-backed MessageHandle; each phase replaces that message before it
 * runs. On an error it undoes the count through Cleanup and throws ModuleLoadException carrying
 * the last message. DomainUnload later runs the app domain exit callbacks once, and runs the
 * default-domain teardown when the count reaches zero. A reference-counted Monitor lock object is
 * set up before the exit lists are allocated. The other helpers read tagged AVSValue fields, read
 * and write pointer slots of handle structs, and blend images.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;
using SupCore;
using System.Security.Permissions;

#pragma warning disable

internal unsafe partial class Module1
{
    /// <summary>
    /// Progress of the vtable setup phase; the Initialize*State methods below reset it and the
    /// other state fields to Reset.
    /// </summary>
    [FixedAddressValueType()]
    internal static Progress.State VtablesState;

    [FixedAddressValueType()]
    internal static bool IsDefaultDomain;

    [FixedAddressValueType()]
    internal static Progress.State PerAppDomainState;

    [FixedAddressValueType()]
    internal static Progress.State NativeState;

    /// <summary>
    /// Set to 1 by the first DomainUnload that gets past the exchange, so later unload events do
    /// nothing.
    /// </summary>
    [FixedAddressValueType()]
    internal static int Uninitialized;

    /// <summary>
    /// Must be nonzero for DomainUnload to do any work; InitializeInitialized sets it to 0.
    /// </summary>
    [FixedAddressValueType()]
    internal static int Initialized;

    [FixedAddressValueType()]
    internal static Progress.State PerProcessState;

    /// <summary>
    /// Capacity, in entries, of the app domain exit list; _initatexit_app_domain sets it to 32.
    /// </summary>
    [FixedAddressValueType()]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app domain exit list, stored in the form returned by EncodePointer.
    /// </summary>
    [FixedAddressValueType()]
    internal static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the used part of the app domain exit list; it equals the start while the list is
    /// empty, also stored encoded.
    /// </summary>
    [FixedAddressValueType()]
    internal static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Number of holders of the lock object; AddLockReference raises it and the release methods
    /// free the object when it drops to 0.
    /// </summary>
    [FixedAddressValueType()]
    internal static int LockRefCount;

    /// <summary>
    /// Raw IntPtr form of the GCHandle to the lock object, or null when no handle is stored.
    /// </summary>
    [FixedAddressValueType()]
    internal static void* LockHandle;

    /// <summary>
    /// Pointer encoding from the OS, used so the exit list pointers are not kept as plain
    /// addresses.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError=false, CallingConvention=CallingConvention.Winapi, CharSet=CharSet.None, EntryPoint="DecodePointer", ExactSpelling=false, PreserveSig=true)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical()]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void* DecodePointer(void* Ptr);

    [DllImport("MSVCR100.dll", SetLastError=false, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_encoded_null", ExactSpelling=false, PreserveSig=true)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical()]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void* _encoded_null();

    [DllImport("KERNEL32.dll", SetLastError=false, CallingConvention=CallingConvention.Winapi, CharSet=CharSet.None, EntryPoint="EncodePointer", ExactSpelling=false, PreserveSig=true)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical()]
    [SuppressUnmanagedCodeSecurity()]
    public static extern void* EncodePointer(void* Ptr);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="??2@YAPEAX_K@Z", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void* @new(ulong p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__CxxQueryExceptionSize", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__CxxDetectRethrow", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern int __CxxDetectRethrow(void* p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_aligned_malloc", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void* _aligned_malloc(ulong p0, ulong p1);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_aligned_free", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void _aligned_free(void* p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__CxxUnregisterExceptionObject", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="??3@YAXPEAX@Z", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void delete(void* p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__CxxExceptionFilter", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="NativeRelease", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void NativeRelease(void* p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__CxxRegisterExceptionObject", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// Tests such as y &lt; bottom fully skip a rect that lies wholly outside tgt, because the
    /// clipped range is then empty.
    /// </summary>
    [SuppressUnmanagedCodeSecurity()]
    internal static void BlendImage(Image444* _this, Image444* tgt, tagRECT* rect, IScriptEnvironment* env)
    {
        // _this is laid over tgt at rect's top left with its own alpha; what falls outside tgt is
        // left out.
        int top = Math.Max(rect->top, 0), bottom = Math.Min(rect->bottom, tgt->height);
        // Columns are clipped the same way, so left..right holds only pixels that exist in tgt.
        int left = Math.Max(rect->left, 0), right = Math.Min(rect->right, tgt->width);
        for (int y = top; y < bottom; y++)
        {
            // The source row and column are offset by how far the clipped area starts inside rect;
            // pixels are 4 bytes, with alpha in byte 3.
            byte* src = (byte*)_this->data + (y - rect->top) * _this->pitch + (left - rect->left) * 4;
            byte* dst = (byte*)tgt->data + y * tgt->pitch + left * 4;
            for (int x = left; x < right; x++, src += 4, dst += 4)
            {
                // Only the first three bytes are blended; the target's alpha byte keeps its value.
                for (int i = 0; i < 3; i++)
                {
                    // Rounded weighted average with the source alpha as weight; for example src
                    // 200, alpha 128, dst 100 gives (25600 + 12700 + 127) / 255 = 150.
                    dst[i] = (byte)((src[i] * src[3] + dst[i] * (255 - src[3]) + 127) / 255);
                }
            }
        }
    }

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_getFiberPtrId", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void* _getFiberPtrId();

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_amsg_exit", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void _amsg_exit(int p0);

    [DllImport("KERNEL32.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="Sleep", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void Sleep(uint p0);

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__security_init_cookie", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void __security_init_cookie();

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="_cexit", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void _cexit();

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="?terminate@@YAXXZ", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern void terminate();

    [DllImport("MSVCR100.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.None, EntryPoint="__FrameUnwindFilter", ExactSpelling=false, PreserveSig=true)]
    [SuppressUnmanagedCodeSecurity()]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsClip(AVSValue* c)
    {
        // AVSValue is tagged by a character in dataType: 'c' here, 'v' for undefined, 's' for
        // string and 'a' for array.
        return c->dataType == 'c';
    }

    internal static int GetClipVersion(IClip* c)
    {
        // Gives 3 whatever clip is passed.
        return 3;
    }

    internal static IClip* GetClip(PClip* c)
    {
        // A PClip holds the IClip pointer in its first pointer-sized slot; this reads that slot.
        return *(IClip**)((IntPtr)c).ToPointer();
    }

    internal static PVideoFrame* InitVideoFrame(PVideoFrame* c)
    {
        *(VideoFrame**)((IntPtr)c).ToPointer() = (VideoFrame*)0;
        return c;
    }

    internal static VideoFrame* GetVideoFrame(PVideoFrame* c)
    {
        return *(VideoFrame**)((IntPtr)c).ToPointer();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefined(AVSValue* c)
    {
        return c->dataType != 'v';
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsString(AVSValue* c)
    {
        return c->dataType == 's';
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsArray(AVSValue* c)
    {
        return c->dataType == 'a';
    }

    /// <summary>
    /// Does nothing with the hints.
    /// </summary>
    internal static void SetCacheHints(GenericVideoFilter* c, int cachehints, int frame_range)
    {
    }

    internal static void FreeImage(Image444* c)
    {
        // Frees the buffer whose pointer sits at the start of the Image444 with _aligned_free, so
        // that buffer must come from _aligned_malloc; the struct itself is not freed.
        _aligned_free(*(void**)((IntPtr)c).ToPointer());
    }

    internal static void Rethrow(Exception ex, IScriptEnvironment* env)
    {
        // Builds "Type: message", a blank line, and then the stack trace; for example an
        // InvalidOperationException with message "x" starts with
        // "System.InvalidOperationException: x".
        EnvThrowError(env, $"{ex.GetType()}: {ex.Message}\r\n\r\n{ex.StackTrace}");
    }

    internal static void RegisterAssemblyResolver()
    {
        // Each call adds another subscription, so calling it twice makes the handler run twice per
        // request.
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.ResolveEventHandler;
    }

    [DebuggerStepThrough()]
    [SecuritySafeCritical()]
    internal static CoreHandle* AllocCoreHandle(CoreHandle* c)
    {
        // Allocates an empty handle and stores its IntPtr in the CoreHandle's first slot; SetCore,
        // GetCore and FreeCoreHandle all read that slot back.
        GCHandle t = GCHandle.Alloc(null);
        *(GCHandle**)((IntPtr)c).ToPointer() = (GCHandle*)((IntPtr)t).ToPointer();
        return c;
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static void FreeCoreHandle(CoreHandle* c)
    {
        // Requires a slot filled by AllocCoreHandle; after Free the slot is set to zero, so the
        // handle cannot be reused.
        IntPtr t = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle v = (GCHandle)t;
        v.Free();
        *(GCHandle**)((IntPtr)c).ToPointer() = (GCHandle*)((IntPtr)0).ToPointer();
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static CoreHandle* SetCore(CoreHandle* c, SupCoreMain t)
    {
        IntPtr v = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle ah = (GCHandle)v;
        // Points the existing handle at the core object in place, so the CoreHandle keeps the same
        // slot value.
        ah.Target = t;
        return c;
    }

    [SecuritySafeCritical()]
    internal static SupCoreMain GetCore(CoreHandle* c)
    {
        IntPtr t = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle v = (GCHandle)t;
        // The cast throws if the target was set to something other than a SupCoreMain; a null
        // target gives null.
        return (SupCoreMain)v.Target;
    }

    [SecuritySafeCritical()]
    internal static SupCoreMain GetCoreConst(CoreHandle* c)
    {
        IntPtr t = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle v = (GCHandle)t;
        // Reads the slot in the same way as GetCore.
        return (SupCoreMain)v.Target;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInDllMain()
    {
        // A reason of -1 means no DllMain call is in progress.
        return __native_dllmain_reason != unchecked((uint)(-1));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessAttach()
    {
        // Reason 1 is the process attach notification.
        return __native_dllmain_reason == unchecked((uint)1);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessDetach()
    {
        // Reason 0 is the process detach notification.
        return __native_dllmain_reason == unchecked((uint)0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInVcclrit()
    {
        return __native_vcclrit_reason != unchecked((uint)(-1));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // True outside DllMain, when a vcclrit reason is set, or when DllMain is running for a
        // reason other than process attach or detach, such as a thread notification.
        return __native_dllmain_reason == unchecked((uint)(-1)) || !(__native_vcclrit_reason == unchecked((uint)(-1))) || !(__native_dllmain_reason == unchecked((uint)1)) && !(__native_dllmain_reason == unchecked((uint)0));
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Keeps both the exception that stopped the load and the one raised while cleaning up.
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical()]
    internal static int NoOpCallback(void* cookie)
    {
        // Returns 0 and has no other observable effect.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical()]
    internal static bool NeedsInitialization()
    {
        // Initialization is needed if per-process setup exists but has not run, or native setup
        // exists, has not run and native startup is still uninitialized.
        return HasPerProcess() && !InitializedPerProcess || HasNative() && !InitializedNative && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return UninitializationNeeded;
    }

    internal static void InitializeInitialized()
    {
        Initialized = 0;
    }

    internal static void InitializeUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void InitializeIsDefaultDomain()
    {
        IsDefaultDomain = false;
    }

    internal static void InitializeVtablesState()
    {
        VtablesState = Progress.State.Reset;
    }

    internal static void InitializeNativeState()
    {
        NativeState = Progress.State.Reset;
    }

    internal static void InitializePerProcessState()
    {
        PerProcessState = Progress.State.Reset;
    }

    internal static void InitializePerAppDomainState()
    {
        PerAppDomainState = Progress.State.Reset;
    }

    [SecurityCritical()]
    internal static void InitializeDefaultAppDomain(LanguageSupport* c)
    {
        // Sets the message first so that a failure in the following call reports this phase.
        SetMessage((MessageHandle*)c, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        RunNoOpInDefaultDomain();
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static void InitializeUninitializer(LanguageSupport* c)
    {
        SetMessage((MessageHandle*)c, "The C++ module failed to load during registration for the unload events.\n");
        // DomainUnload is registered as the handler run when the module is uninitialized.
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical()]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    [SecurityCritical()]
    internal static int UninitializeDefaultDomain(void* cookie)
    {
        // Exit callbacks run before _cexit, so managed callbacks finish before the C runtime shuts
        // down.
        _exit_callback();
        InitializedPerProcess = false;
        // _cexit runs only if native startup ran; resetting the state and the flag lets a later
        // load run native startup again.
        if (NativeStartupRan)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            NativeStartupRan = false;
        }
        InitializedNative = false;
        return 0;
    }

    [PrePrepareMethod()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical()]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // The exchange lets only the first call through, even when several threads race;
        // Initialized guards against unloading a domain that never finished initializing.
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // With two domains loaded the count goes 2 to 1 on the first unload (no default
            // teardown) and 1 to 0 on the second, which triggers it.
            bool t = Interlocked.Decrement(ref AppDomainCount) == 0;
            _app_exit_callback();
            if (t)
            {
                UninitializeInDefaultDomain();
            }
        }
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void Cleanup(LanguageSupport* c, Exception innerException)
    {
        try
        {
            // Undoes the increment made in Initialize, mirroring DomainUnload.
            bool t = Interlocked.Decrement(ref AppDomainCount) == 0;
            UninitializeAppDomain();
            if (t)
            {
                UninitializeInDefaultDomain();
            }
        }
        catch (Exception v)
        {
            // A failure during cleanup is reported together with the original failure instead of
            // replacing it.
            ThrowNestedModuleLoadException(innerException, v);
        }
    }

    [SecurityCritical()]
    internal static LanguageSupport* ConstructLanguageSupport(LanguageSupport* c)
    {
        // The message slot is the first pointer-sized field of LanguageSupport, which is why the
        // pointer is cast to MessageHandle.
        AllocMessageHandle((MessageHandle*)c);
        return c;
    }

    [SecurityCritical()]
    internal static void DestructLanguageSupport(LanguageSupport* c)
    {
        FreeMessageHandle((MessageHandle*)c);
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void Initialize(LanguageSupport* c)
    {
        // Records whether AppDomainCount was raised, so Cleanup only lowers it when it was.
        bool v = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetMessage((MessageHandle*)c, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag are placed in a finally block of a constrained region, so
            // a thread abort cannot separate them.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref AppDomainCount);
                v = true;
            }
            // Each phase overwrites the stored message, so a failure reports the phase that was
            // running.
            RunInitializationPhases(c);
        }
        catch (Exception ex)
        {
            if (v)
            {
                Cleanup(c, ex);
            }
            // Throws even after Cleanup succeeds; the message is the last one set before the
            // failure.
            throw new ModuleLoadException(GetMessage((MessageHandle*)c), ex);
        }
    }

    [DebuggerStepThrough()]
    [SecuritySafeCritical()]
    internal static MessageHandle* AllocMessageHandle(MessageHandle* c)
    {
        // The stored slot value is the GCHandle's IntPtr; SetMessage, GetMessage and
        // FreeMessageHandle read it back.
        GCHandle t = GCHandle.Alloc(null);
        *(GCHandle**)((IntPtr)c).ToPointer() = (GCHandle*)((IntPtr)t).ToPointer();
        return c;
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static void FreeMessageHandle(MessageHandle* c)
    {
        IntPtr t = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle v = (GCHandle)t;
        // The slot is zeroed after Free, so GetMessage must not be called afterwards.
        v.Free();
        *(GCHandle**)((IntPtr)c).ToPointer() = (GCHandle*)((IntPtr)0).ToPointer();
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static MessageHandle* SetMessage(MessageHandle* c, string t)
    {
        IntPtr v = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle ah = (GCHandle)v;
        // Replaces the target of the existing handle, so the slot value does not change.
        ah.Target = t;
        return c;
    }

    [SecuritySafeCritical()]
    internal static string GetMessage(MessageHandle* c)
    {
        IntPtr t = new IntPtr(*(GCHandle**)((IntPtr)c).ToPointer());
        GCHandle v = (GCHandle)t;
        return (string)v.Target;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static ValueType GetLockHandle()
    {
        // A null LockHandle yields null instead of a boxed GCHandle.
        if (LockHandle != null)
        {
            IntPtr t = new IntPtr(LockHandle);
            return GCHandle.FromIntPtr(t);
        }
        return null;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void SetLockObject(object value)
    {
        // Clears the stored handle before StoreLockObject records the new object.
        LockHandle = null;
        StoreLockObject(value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [DebuggerStepThrough()]
    [SecuritySafeCritical()]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void AddLockReference()
    {
        // The first reference creates the lock object and resets the count, so the count is 1
        // after that call.
        if (!IsLockInitialized())
        {
            LockHandle = null;
            StoreLockObject(new object());
            LockRefCount = 0;
        }
        LockRefCount += 1;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void ReleaseLockReference()
    {
        // Every decrement must match an earlier AddLockReference; the object is freed when the
        // count reaches exactly 0.
        LockRefCount += -1;
        if (LockRefCount == 0)
        {
            FreeLockObject();
        }
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void EnterLock()
    {
        // Blocks until the lock object is free; the lock must already exist.
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void ExitLock()
    {
        // Must run on the thread that entered the lock.
        Monitor.Exit(GetLockObject());
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static bool TryEnterLock()
    {
        // Returns false without waiting when no lock object exists; true means the caller holds
        // the lock and must exit it.
        bool c = false;
        if (IsLockInitialized())
        {
            Monitor.Enter(GetLockObject());
            c = true;
        }
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static bool TryExitLock()
    {
        // Returns false when no lock object exists; otherwise it exits the lock and returns true.
        bool c = false;
        if (IsLockInitialized())
        {
            Monitor.Exit(GetLockObject());
            c = true;
        }
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static bool AddLockReferenceAndCheck()
    {
        AddLockReference();
        // Reports whether a lock object exists after the reference was added.
        return IsLockInitialized();
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static void RemoveLockReference()
    {
        // Lowers the count in the same way as ReleaseLockReference.
        LockRefCount += -1;
        if (LockRefCount == 0)
        {
            FreeLockObject();
        }
    }

    [DebuggerStepThrough()]
    [SecurityCritical()]
    internal static int _initatexit_m()
    {
        // Returns 1 only when a lock object exists and the list was allocated; otherwise it
        // returns 0 and the list is left untouched.
        int t = 0;
        if (AddLockReferenceAndCheck())
        {
            __exit_list_size = 32;
            // 256 bytes hold 32 eight-byte function pointers, matching the size of 32; the start
            // is kept in encoded form.
            __onexitbegin_m = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
            // End equals start, so the list begins empty.
            __onexitend_m = __onexitbegin_m;
            t = 1;
        }
        return t;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static int _initatexit_app_domain()
    {
        // Returns 1 whether or not the list was allocated.
        int t = 1;
        if (AddLockReferenceAndCheck())
        {
            __exit_list_size_app_domain = 32;
            // Same layout as the per-module list: 32 entries in 256 bytes, with the start stored
            // encoded.
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
        }
        return t;
    }

    [DebuggerStepThrough()]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The handle of the module that contains ThisModule, which is the module whose tokens are
        // resolved below.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical()]
    [DebuggerStepThrough()]
    internal static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The pointer value is taken as a metadata method token of this module, resolved to a
        // method handle, and its native entry address is returned.
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle(unchecked((int)(IntPtr)methodToken)).GetFunctionPointer().ToPointer();
    }
}
