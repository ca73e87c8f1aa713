using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

/// <summary>
/// The module's start and end, and the native state that Module1.cs reads.
/// </summary>
internal unsafe partial class Module1
{
    // No native loader runs here, so the module is never inside DllMain or vcclrit.
    internal static uint __native_dllmain_reason = unchecked((uint)(-1));
    internal static uint __native_vcclrit_reason = unchecked((uint)(-1));
    internal static __enative_startup_state __native_startup_state;

    /// <summary>
    /// Which parts of the start ran; after native start-up, _cexit is owed. UninitializationNeeded:
    /// there is per-process work to undo. AppDomainCount counts the domains that are initialized.
    /// </summary>
    internal static bool InitializedPerProcess, InitializedNative, UninitializationNeeded, NativeStartupRan;
    internal static int AppDomainCount;

    /// <summary>
    /// The process exit table: its size and its encoded begin and end.
    /// </summary>
    internal static ulong __exit_list_size;
    internal static delegate*<void>* __onexitbegin_m;
    internal static delegate*<void>* __onexitend_m;

    /// <summary>
    /// The module initializer.
    /// </summary>
    static Module1()
    {
        InitializeInitialized();
        InitializeUninitialized();
        InitializeIsDefaultDomain();
        InitializeVtablesState();
        InitializeNativeState();
        InitializePerProcessState();
        InitializePerAppDomainState();
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            DestructLanguageSupport(&languageSupport);
        }
    }

    internal static void EnvThrowError(IScriptEnvironment* env, string message)
    {
        IntPtr text = Marshal.StringToHGlobalAnsi(message);
        try
        {
            env->ThrowError(env, (sbyte*)text);
        }
        finally
        {
            Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>
    /// The module has per-process work: the process exit table.
    /// </summary>
    internal static bool HasPerProcess()
    {
        return true;
    }

    /// <summary>
    /// The module has no native initializers to run.
    /// </summary>
    internal static bool HasNative()
    {
        return false;
    }

    /// <summary>
    /// Runs NoOpCallback in the default domain, the only domain on .NET.
    /// </summary>
    internal static void RunNoOpInDefaultDomain()
    {
        NoOpCallback(null);
    }

    internal static void UninitializeInDefaultDomain()
    {
        UninitializeDefaultDomain(null);
    }

    internal static void RunInitializationPhases(LanguageSupport* c)
    {
        IsDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (IsDefaultDomain)
        {
            InitializeDefaultAppDomain(c);
        }
        if (NeedsInitialization())
        {
            SetMessage((MessageHandle*)c, "The C++ module failed to load during process initialization.\n");
            PerProcessState = Progress.State.Started;
            _initatexit_m();
            InitializedPerProcess = true;
            UninitializationNeeded = true;
            PerProcessState = Progress.State.Completed;
        }
        SetMessage((MessageHandle*)c, "The C++ module failed to load during appdomain initialization.\n");
        PerAppDomainState = Progress.State.Started;
        _initatexit_app_domain();
        PerAppDomainState = Progress.State.Completed;
        Initialized = 1;
        InitializeUninitializer(c);
    }

    internal static void StoreLockObject(object value)
    {
        LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static void FreeLockObject()
    {
        ((GCHandle)GetLockHandle()).Free();
        LockHandle = null;
    }

    internal static void _exit_callback()
    {
        if (__onexitbegin_m != null)
        {
            RunExitTable(ref __onexitbegin_m, ref __onexitend_m);
            __exit_list_size = 0;
            RemoveLockReference();
        }
    }

    internal static void _app_exit_callback()
    {
        if (__onexitbegin_app_domain != null)
        {
            RunExitTable(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
            __exit_list_size_app_domain = 0;
            ReleaseLockReference();
        }
    }

    /// <summary>
    /// Runs the table's entries, each stored encoded, last to first, then frees the table.
    /// </summary>
    private static void RunExitTable(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
        for (delegate*<void>* entry = (delegate*<void>*)DecodePointer(end); --entry >= first;)
        {
            ((delegate*<void>)DecodePointer(*entry))();
        }
        Marshal.FreeHGlobal((IntPtr)first);
        begin = end = null;
    }
}
