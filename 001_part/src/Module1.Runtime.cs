using System;
using System.Runtime.InteropServices;
using b;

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
    /// ig: the per-process work ran; ij: the native work ran; iu: native start-up ran (then _cexit
    /// is owed); ii: there is per-process work to undo. ik counts the domains that are initialized.
    /// </summary>
    internal static bool ig, ij, ii, iu;
    internal static int ik;

    /// <summary>
    /// The process exit table: its size and its encoded begin and end.
    /// </summary>
    internal static ulong kt;
    internal static delegate*<void>* ku;
    internal static delegate*<void>* kv;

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
    internal static bool pk()
    {
        return true;
    }

    /// <summary>
    /// The module has no native initializers to run.
    /// </summary>
    internal static bool pl()
    {
        return false;
    }

    /// <summary>
    /// Runs NoOpCallback in the default domain, the only domain on .NET.
    /// </summary>
    internal static void po()
    {
        NoOpCallback(null);
    }

    internal static void qf()
    {
        UninitializeDefaultDomain(null);
    }

    internal static void qc(LanguageSupport* c)
    {
        IsDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (IsDefaultDomain)
        {
            InitializeDefaultAppDomain(c);
        }
        if (NeedsInitialization())
        {
            SetMessage((bk*)c, "The C++ module failed to load during process initialization.\n");
            PerProcessState = Progress.State.Started;
            _initatexit_m();
            ig = true;
            ii = true;
            PerProcessState = Progress.State.Completed;
        }
        SetMessage((bk*)c, "The C++ module failed to load during appdomain initialization.\n");
        PerAppDomainState = Progress.State.Started;
        _initatexit_app_domain();
        PerAppDomainState = Progress.State.Completed;
        Initialized = 1;
        InitializeUninitializer(c);
    }

    internal static void qs(object value)
    {
        LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object qt()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static void qu()
    {
        ((GCHandle)GetLockHandle()).Free();
        LockHandle = null;
    }

    internal static void _exit_callback()
    {
        if (ku != null)
        {
            RunExitTable(ref ku, ref kv);
            kt = 0;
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
