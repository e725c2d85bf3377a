/*
 * Runs this module's startup from the static constructor and its teardown on app-domain unload or
 * process exit, recording each stage's progress in static flags. A GCHandle kept in a
 * LanguageSupport stack slot holds the current failure message, and each stage replaces it before
 * it starts. Initialize counts a module reference, then InitializeModule runs the native and
 * process stages, the app-domain exit-list stage and unload registration, in that order. The exit
 * lists are unmanaged blocks with encoded pointers, and each one holds a reference on a lazily
 * created lock object. The last module reference ends the native and process stages. The file also
 * holds spreadsheet helpers: cell-address conversion, format-string checks, UTF-16 copying and
 * closing an Excel 2007 package described by ExcelHandle's static fields.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// OnDomainUnload sets this to 1 with Interlocked.Exchange, so its teardown runs once even
	/// though it handles both DomainUnload and ProcessExit.
	/// </summary>
	[FixedAddressValueType]
	internal static int exitCalled;

	[FixedAddressValueType]
	internal static Progress.State moduleInitState;

	[FixedAddressValueType]
	internal static bool isInitialized;

	[FixedAddressValueType]
	internal static Progress.State nativeInitState;

	/// <summary>
	/// Set to 1 only after the app-domain exit list is set up; OnDomainUnload does nothing while it
	/// is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int domainInitialized;

	[FixedAddressValueType]
	internal static Progress.State processInitState;

	[FixedAddressValueType]
	internal static Progress.State domainInitState;

	/// <summary>
	/// App-domain exit list: the begin pointer is stored encoded, end starts equal to begin (an
	/// empty list), and size is 32 slots in a 128-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal static unsafe void* __onexitend_app_domain;

	/// <summary>
	/// Raw IntPtr value of a GCHandle to the lock object; null means no lock exists.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;

	/// <summary>
	/// One reference per exit list set up through AcquireLock; FreeExitList drops it again, and
	/// reaching 0 frees the lock handle.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// uint.MaxValue means no reason is recorded; 1 is read as process attach and 0 as process
	/// detach.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __native_dllmain_reason = uint.MaxValue;

	[FixedAddressValueType]
	internal static uint __native_vcclrit_reason = uint.MaxValue;

	[FixedAddressValueType]
	internal static bool processStarted;

	[FixedAddressValueType]
	internal static bool nativeStarted;

	/// <summary>
	/// Set by the native stage so that DomainExitCallback calls _cexit only after a native start,
	/// and only once, because it clears the flag afterwards.
	/// </summary>
	[FixedAddressValueType]
	internal static bool needsCrtExit;

	[FixedAddressValueType]
	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// Incremented by Initialize and decremented on unload or failure; only the caller that brings
	/// it to 0 calls ReleaseModule.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleRefCount;

	/// <summary>
	/// Process-wide exit list, set up by _initatexit_m in the same way as the app-domain list and
	/// freed by _exit_callback.
	/// </summary>
	[FixedAddressValueType]
	internal static uint exitListSize;

	[FixedAddressValueType]
	internal static unsafe void* onExitBegin;

	[FixedAddressValueType]
	internal static unsafe void* onExitEnd;

	[DebuggerStepThrough]
	unsafe static Module1()
	{
		LanguageSupport languageSupport;
		Construct(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			Destroy(&languageSupport);
		}
	}

	[MethodImpl(MethodImplOptions.Unmanaged  | MethodImplOptions.PreserveSig)]
	public static extern unsafe void* _getFiberPtrId();

	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", EntryPoint="_amsg_exit", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _amsg_exit(int _Code);

	[MethodImpl(MethodImplOptions.Unmanaged  | MethodImplOptions.PreserveSig)]
	public static extern void __security_init_cookie();

	[DllImport("KERNEL32.dll", EntryPoint="Sleep", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void Sleep(uint dwMilliseconds);

	[DllImport("__CxxFrameHandler3", EntryPoint="?handle_unexpected_issue@@YAXPBDPAUphysical_address@@1@Z", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void handle_unexpected_issue(string message, Exception exception);

	[DllImport("__CxxFrameHandler3", EntryPoint="??1bad_alloc@std@@UAE@XZ", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void handle_unexpected_issue(string message);

	[DllImport("__CxxFrameHandler3", EntryPoint="??1exception@std@@UAE@XZ", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void std_exception_dtor();

	[DllImport("__CxxFrameHandler3", EntryPoint="?_handle_failed_cast@@YAXPBDPAUphysical_address@@1@Z", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void handle_nested_issue(Exception innerException, Exception nestedException);

	[DllImport("__CxxFrameHandler3", EntryPoint="??1__non_rtti_object@std@@UAE@XZ", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void std_non_rtti_object_dtor(EventHandler handler);

	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", EntryPoint="_cexit", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _cexit();

	/// <summary>
	/// Exit-list begin pointers are stored through _encode_pointer and must pass through
	/// _decode_pointer before the memory is freed.
	/// </summary>
	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", EntryPoint="_encode_pointer", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void* _encode_pointer(void* _Ptr);

	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", EntryPoint="_decode_pointer", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void* _decode_pointer(void* _EncodedPtr);

	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", EntryPoint="_encoded_null", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void* _encoded_null();

	[DllImport("__CxxFrameHandler3", EntryPoint="__FrameUnwindFilter", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* _ExceptionPointers);

	[DllImport("__CxxFrameHandler3", EntryPoint="__CxxUnregisterExceptionObject", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void __CxxUnregisterExceptionObject(void* exceptionObject, int state);

	[DllImport("__CxxFrameHandler3", EntryPoint="__CxxQueryExceptionSize", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("__CxxFrameHandler3", EntryPoint="__CxxDetectRethrow", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int __CxxDetectRethrow(void* exPtr);

	[DllImport("__CxxFrameHandler3", EntryPoint="__CxxRegisterExceptionObject", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int __CxxRegisterExceptionObject(void* exPtr, void* expInfo);

	[DllImport("__CxxFrameHandler3", EntryPoint="__CxxExceptionFilter", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int __CxxExceptionFilter(void* exception, void* type, int flags, void* target);

	[DllImport("api-ms-win-core-profile-l1-1-0.dll", EntryPoint="GetProfileStringW", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
   public unsafe static extern uint GetProfileStringW(char* lpAppName, char* lpKeyName, char* lpDefault, char* lpReturnedString, uint nSize);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasDllMainReason()
	{
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsProcessAttach()
	{
		return __native_dllmain_reason == 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsProcessDetach()
	{
		return __native_dllmain_reason == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasVcclritReason()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// True when no DllMain reason is recorded, when a vcclrit reason is recorded, or when the
	/// reason is neither attach (1) nor detach (0). Reason 2 gives true; reason 1 with no vcclrit
	/// reason gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanInitialize()
	{
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}

		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}

		return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
	}

	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// True when the process stage is still NOT_INITIALIZED and not started, or when the native
		// stage is NOT_INITIALIZED, not started and the startup state is still uninitialized.
		return (NeedsProcessInit() && !processStarted) || (NeedsNativeInit() && !nativeStarted && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsModuleReady()
	{
		return isInitialized;
	}

	/// <summary>
	/// These reset helpers only return fields to their startup values; none of them frees memory or
	/// handles.
	/// </summary>
	internal static void ResetDomainInitialized()
	{
		domainInitialized = 0;
	}

	internal static void ResetExitCalled()
	{
		exitCalled = 0;
	}

	internal static void ResetInitialized()
	{
		isInitialized = false;
	}

	internal static void ResetProcessInitState()
	{
		processInitState = Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	internal static void ResetNativeInitState()
	{
		nativeInitState = Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	internal static void ResetDomainInitState()
	{
		domainInitState = Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	internal static void ResetModuleInitState()
	{
		moduleInitState = Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	internal unsafe static void LoadDefaultDomain(LanguageSupport* s)
	{
		// Replaces the message so that a throw from InitializeDefaultDomain is reported by
		// Initialize's catch with this text.
		GCHandleSetTarget((GCHandle *)s, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterUnload(LanguageSupport* s)
	{
		GCHandleSetTarget((GCHandle *)s, "The C++ module failed to load during registration for the unload events.\n");
		// The same handler serves both events; the exitCalled exchange turns whichever call comes
		// second into a no-op.
		AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
		AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnDomainUnload);
	}

	internal static void RunAppExitCallbacks()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Frees the process exit list, then clears processStarted. _cexit runs only if the native
	/// stage asked for it, and afterwards the startup state goes back to uninitialized. Returns 0
	/// whatever the cookie is.
	/// </summary>
	internal unsafe static int DomainExitCallback(void* cookie)
	{
		_exit_callback();
		processStarted = false;
		if (needsCrtExit)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			needsCrtExit = false;
		}
		nativeStarted = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnDomainUnload(object source, EventArgs arguments)
	{
		// Interlocked.Exchange returns the previous value, so only the first caller after domain
		// setup gets past this test.
		if (domainInitialized != 0 && Interlocked.Exchange(ref exitCalled, 1) == 0)
		{
			// The decrement comes before the app-domain list is freed, and only the caller that
			// reached zero ends the process and native stages.
			bool lastModuleRef = Interlocked.Decrement(ref moduleRefCount) == 0;
			_app_exit_callback();
			if (lastModuleRef)
			{
				ReleaseModule();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void CleanupAfterFailure(LanguageSupport* s, Exception innerException)
	{
		// Repeats OnDomainUnload's teardown without the exitCalled guard. A throw during cleanup
		// is reported together with the original exception rather than replacing it.
		try
		{
			bool lastModuleRef = Interlocked.Decrement(ref moduleRefCount) == 0;
			RunAppExitCallbacks();
			if (lastModuleRef)
			{
				ReleaseModule();
			}
		}
		catch (Exception ex)
		{
			handle_nested_issue(innerException, ex);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Initialize(LanguageSupport* s)
	{
		bool moduleRefAdded = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			GCHandleSetTarget((GCHandle *)s, "The C++ module failed to load.\n");
			// Incrementing inside the finally of a constrained region keeps the increment and the
			// moduleRefAdded flag together, so the catch sees a flag that matches the count.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref moduleRefCount);
				moduleRefAdded = true;
			}
			InitializeModule(s);
		}
		catch (Exception ex)
		{
			// Cleanup runs only if the reference was counted, so a failure before the increment
			// does not lower moduleRefCount.
			if (moduleRefAdded)
			{
				CleanupAfterFailure(s, ex);
			}
			// Reports the message from the last stage that set one; a throw after the
			// appdomain-initialization message, for example, is reported with that text.
			handle_unexpected_issue(GCHandleGetTarget((GCHandle *)s), ex);
		}
	}

	internal unsafe static LanguageSupport* Construct(LanguageSupport* s)
	{
		GCHandleAlloc((GCHandle *)s);
		return s;
	}

	internal unsafe static void Destroy(LanguageSupport* s)
	{
		GCHandleFree((GCHandle *)s);
	}

	[DebuggerStepThrough]
	internal unsafe static GCHandle* GCHandleAlloc(GCHandle* s)
	{
		// The new handle has a null target, and its value is kept as a 32-bit int in the first
		// four bytes of the slot.
		IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
		*(int*)s = (int)ptr;
		return s;
	}

	[DebuggerStepThrough]
	internal unsafe static void GCHandleFree(GCHandle* s)
	{
		// Rebuilds the GCHandle from the stored int, frees it, then zeroes the slot.
		IntPtr ptr = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)ptr;
		handle.Free();
		*(int*)s = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static GCHandle* GCHandleSetTarget(GCHandle* s, string target)
	{
		IntPtr ptr = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)ptr;
		handle.Target = target;
		return s;
	}

	/// <summary>
	/// Returns null if no message was ever set on the handle.
	/// </summary>
	internal unsafe static string GCHandleGetTarget(GCHandle* s)
	{
		IntPtr ptr = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)ptr;
		return (string)handle.Target;
	}

	/// <summary>
	/// Boxes the GCHandle as a ValueType so that null can mean no lock.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static ValueType GetLockHandle()
	{
		if (lockHandle != null)
		{
			IntPtr ptr = new IntPtr(lockHandle);
			return GCHandle.FromIntPtr(ptr);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal unsafe static void SetLockObject(object value)
	{
		// Clearing lockHandle first makes SetLock allocate a new handle instead of retargeting the
		// current one.
		lockHandle = null;
		SetLock(value);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasLock()
	{
		return GetLock() != null;
	}

	[DebuggerStepThrough]
	internal unsafe static void AddLockRef()
	{
		// The first reference creates a fresh object and handle, and sets the count to 0 so that
		// the increment below makes it 1; later calls only increment.
		if (!HasLock())
		{
			object obj = new object();
			lockHandle = null;
			SetLock(obj);
			lockRefCount = 0;
		}
		lockRefCount++;
	}

	[DebuggerStepThrough]
	internal static void ReleaseLockRef()
	{
		// At zero the handle is freed, so the next AddLockRef creates a new lock object.
		lockRefCount--;
		if (lockRefCount == 0)
		{
			ReleaseLock();
		}
	}

	[DebuggerStepThrough]
	internal static void EnterLock()
	{
		Monitor.Enter(GetLock());
	}

	[DebuggerStepThrough]
	internal static void ExitLock()
	{
		Monitor.Exit(GetLock());
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterLock()
	{
		// Returns false without locking when no lock exists; otherwise Monitor.Enter blocks until
		// the lock is held.
		bool result = false;
		if (HasLock())
		{
			Monitor.Enter(GetLock());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		bool result = false;
		if (HasLock())
		{
			Monitor.Exit(GetLock());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireLock()
	{
		// AddLockRef creates the lock when it is missing, so HasLock reports whether a lock now
		// stands behind this reference.
		AddLockRef();
		return HasLock();
	}

	[DebuggerStepThrough]
	internal static void DropLockRef()
	{
		lockRefCount--;
		if (lockRefCount == 0)
		{
			ReleaseLock();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (AcquireLock())
		{
			// 128 bytes give 32 four-byte slots; begin is stored encoded, and end equal to begin
			// marks the list as empty.
			IntPtr ptr = Marshal.AllocHGlobal(128);
			onExitBegin = _encode_pointer(ptr.ToPointer());
			onExitEnd = onExitBegin;
			exitListSize = 32u;
			// Returns 1 only when the lock was acquired; _initatexit_app_domain below returns 1 in
			// either case.
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (AcquireLock())
		{
			IntPtr ptr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = _encode_pointer(ptr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal unsafe static void InitializeModule(LanguageSupport* s)
	{
		// Each stage is marked STARTED before its work and INITIALIZED after it, so a throw leaves
		// STARTED where setup stopped. isInitialized is set last, after the unload handlers are
		// registered.
		moduleInitState = Progress.State.CLRCEE_STARTED;
		LoadDefaultDomain(s);
		GCHandleSetTarget((GCHandle *)s, "The C++ module failed to load during appdomain initialization.\n");
		domainInitState = Progress.State.CLRCEE_STARTED;
		_initatexit_app_domain();
		domainInitialized = 1;
		domainInitState = Progress.State.CLRCEE_INITIALIZED;
		RegisterUnload(s);
		moduleInitState = Progress.State.CLRCEE_INITIALIZED;
		isInitialized = true;
	}

	[DebuggerStepThrough]
	internal static void InitializeDefaultDomain()
	{
		// The native stage only sets flags, including needsCrtExit for the later _cexit; the
		// process stage allocates the process exit list.
		if (NeedsInitialization())
		{
			if (NeedsNativeInit())
			{
				nativeInitState = Progress.State.CLRCEE_STARTED;
				__native_startup_state = __enative_startup_state.__initialized;
				nativeStarted = true;
				needsCrtExit = true;
				nativeInitState = Progress.State.CLRCEE_INITIALIZED;
			}
			if (NeedsProcessInit())
			{
				processInitState = Progress.State.CLRCEE_STARTED;
				_initatexit_m();
				processStarted = true;
				processInitState = Progress.State.CLRCEE_INITIALIZED;
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsProcessInit()
	{
		return processInitState == Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsNativeInit()
	{
		return nativeInitState == Progress.State.CLRCEE_NOT_INITIALIZED;
	}

	internal unsafe static void _app_exit_callback()
	{
		FreeExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	internal unsafe static void _exit_callback()
	{
		FreeExitList(ref onExitBegin, ref onExitEnd, ref exitListSize);
	}

	/// <summary>
	/// A null begin means the list was never allocated or is already freed, so a repeat call
	/// neither frees twice nor drops the lock reference twice.
	/// </summary>
	internal unsafe static void FreeExitList(ref void* begin, ref void* end, ref uint size)
	{
		if (begin != null)
		{
			Marshal.FreeHGlobal(new IntPtr(_decode_pointer(begin)));
			begin = null;
			end = null;
			size = 0;
			ReleaseLockRef();
		}
	}

	internal unsafe static void ReleaseModule()
	{
		// Calls DomainExitCallback only if the process or native stage started.
		if (processStarted || nativeStarted)
		{
			DomainExitCallback(null);
		}
	}

	[DebuggerStepThrough]
	internal static object GetLock()
	{
		ValueType handle = GetLockHandle();
		// Returns null when no lock handle exists; otherwise returns the object the handle points
		// at.
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	[DebuggerStepThrough]
	internal unsafe static void SetLock(object value)
	{
		// With no handle yet, a normal handle is allocated and its raw pointer is stored;
		// otherwise the existing handle is retargeted.
		if (lockHandle == null)
		{
			lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
		}
		else
		{
			GCHandle handle = (GCHandle)GetLockHandle();
			handle.Target = value;
		}
	}

	[DebuggerStepThrough]
	internal unsafe static void ReleaseLock()
	{
		((GCHandle)GetLockHandle()).Free();
		// Clearing the pointer after Free makes HasLock false, so GetLockHandle does not rebuild a
		// freed handle.
		lockHandle = null;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// ThisModule is an empty type used only to find the module that contains this code.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer's value is read as an int metadata token, resolved in this module, and
		// returned as that method's function pointer.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
	
	internal static unsafe void alert(char *str)
	{
		// Reads a null-terminated UTF-16 buffer into a string and shows it in a message box.
		System.Windows.Forms.MessageBox.Show(new string(str));
	}
	
	internal static void alert(string s)
	{
		System.Windows.Forms.MessageBox.Show(s);
	}	

	/// <summary>
	/// Copies at most strsz-1 characters and then writes a 0 terminator; extra characters are
	/// dropped. For example, "abcd" with strsz 3 gives "ab" followed by 0. The buffer must hold at
	/// least one char, and each offset is i*2 bytes.
	/// </summary>
	internal static unsafe void stringtochar(string s, char *str, int strsz)
	{
		int i;
		char[] sChars = s.ToCharArray();
		i = 0;
		*(ushort*)str = 0;
		for (int j = 0; j < sChars.Length; j++)
		{
			if (i < strsz - 1)
			{
				*(char*)((i * 2) + (long)str) = sChars[j];
				i = i + 1;
			}
		}
		*(ushort*)((i * 2) + (long)str) = 0;
	}
	
	
	/// <summary>
	/// Letters accumulate a base-26 column with A=1, and every other character is read as a digit
	/// by subtracting 48. Lowercase letters are uppercased first. "AB12" gives column 1*26+2=28 and
	/// row 12.
	/// </summary>
	internal static unsafe void ConvertCellAddress(string s, int *row, int *column)
	{
		char[] sChars = s.ToCharArray();
		
		char c;
		
		*column = 0;
		*row = 0;
		
		for (int j = 0; j < sChars.Length; j++)
		{
			c = sChars[j];
			
			if ((c >= 97) && (c <= 122)) c = (char)(c - 32);
			
			if ((c >= 'A') && (c <= 'Z'))
			{
				*column = c + (*column * 26) - 64;
			}
			else
			{
				*row = c + (*row * 10) - 48;
			}
		}
	}

	/// <summary>
	/// Takes a 0-based column and row. Column 27 gives "AB" and row 4 gives "5", so the result is
	/// "AB5"; column 0 gives "A".
	/// </summary>
	internal static unsafe void ConvertToCellAddress(int row, int column, string *s)
	{
		int level, factor, comp_sum, sum;
		
		level = 1;
		sum = 26;
		comp_sum = 0;
		
		// Each level adds sum more names (26 one-letter, then 676 two-letter); comp_sum counts the
		// columns that shorter names cover. For column 27 the loop stops at level 2 with comp_sum
		// 26, so symbol is 1.
		if (column >= 26) 
		{
			while (column >= (sum + comp_sum))
			{
			
				comp_sum = sum + comp_sum;
				sum = sum * 26;
				
				level = level + 1;
			}
		}

		int symbol = column - comp_sum;
		
		*s = "";

		if (level > 0) 
		{
			do {
			
				level--;
				// Emits letters from least significant to most with A=0 inside a fixed-length
				// name, inserting each at the front; symbol 1 at level 2 gives "B" and then "A",
				// so the name reads "AB".
				factor = symbol / 26;
				*s = (*s).Insert(0, Convert.ToString((char)(symbol - (factor * 26) + 'A')));
				symbol = factor;				
				
				
			} while (!(level == 0));
		}
		
		*s = String.Concat(*s, Convert.ToString(row + 1));
		
	}
	
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDateFormatString(string str)
	{
		// Case-insensitive substring test: "yyyy-mm-dd" is a date format and "h:mm" is not.
		str = str.ToUpper();
		
		return str.Contains("YY") ||
			   str.Contains("DD") ||
			   str.Contains("M/D") ||
			   str.Contains("MMM");
			
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsTimeFormatString(string str)
	{
		str = str.ToUpper();
		
		// "h:mm" becomes "H:MM", which contains "H:M", so it counts as a time format.
		return str.Contains("HH") ||
		      str.Contains("SS") ||
		       str.Contains("H:M");
			
	}


	internal static int CloseExcel2007File()
	{
		// A nonzero Create means a file being written, which needs its closing XML before the
		// shared close.
		if (ExcelHandle.Create != 0) return CloseExcelFileWrite();
		return CloseExcelFileRead();
	}

	internal static int CloseExcelFileWrite()
	{
		// Closes an open row element, and writes an empty sheetData element when no data was
		// started.
		if (ExcelHandle.columndatastart) ExcelHandle.streamWorksheet.Write("</row>");
		ExcelHandle.streamWorksheet.Write(ExcelHandle.sheetdatastart ? "</sheetData>" : "<sheetData/>");
		ExcelHandle.streamWorksheet.Write("</worksheet>");
		ExcelHandle.streamWorksheet.Close();

		// FileMode.Create replaces the part's content with the in-memory XML document.
		if ((ExcelHandle.doc != null) && (ExcelHandle.documentPart != null))
		{
			using (System.IO.Stream stream = ExcelHandle.documentPart.GetStream(System.IO.FileMode.Create, System.IO.FileAccess.Write))
			{
				ExcelHandle.doc.Save(stream);
			}
		}

		return CloseExcelFileRead();
	}

	internal static int CloseExcelFileRead()
	{
		// Returns 0 when no package is open. Otherwise it closes the package, resets the state
		// fields to their initial values (row back to -1) and returns 1; sDecimal and
		// MustConvertDecimal keep their values.
		if (ExcelHandle.xlPackage == null) return 0;

		ExcelHandle.xlPackage.Close();
		ExcelHandle.xlPackage = null;
		ExcelHandle.Create = 0;
		ExcelHandle.nsManager = null;
		ExcelHandle.documentPart = null;
		ExcelHandle.documentUri = null;
		ExcelHandle.doc = null;
		ExcelHandle.nt = null;
		ExcelHandle.row = -1;
		ExcelHandle.sheetdatastart = false;
		ExcelHandle.columndatastart = false;
		ExcelHandle.streamWorksheet = null;
		return 1;
	}
	
	internal static int GetLibVersion()
	{
		return 8;
	}

}

/// <summary>
/// All workbook state is held in static fields shared by every caller; the close methods above
/// reset them.
/// </summary>
internal class ExcelHandle
{
	public ExcelHandle() { }
	
	public static System.IO.Packaging.Package xlPackage = null;
	
	public static int Create = 0; // 'true' if creating new file, 'false' if reading existing
	
	public static string sDecimal = ".";
	public static int MustConvertDecimal = 0;
	
	public static System.Xml.XmlNamespaceManager nsManager = null;
	public static System.IO.Packaging.PackagePart documentPart = null;
	public static System.Uri documentUri = null;
	public static System.Xml.XmlDocument doc = null;
	
	public static System.Xml.NameTable nt = null;
	
	/// <summary>
	/// Stays -1 until a row is written, and closing the file sets it back to -1.
	/// </summary>
	public static int row = -1;
	
	/// <summary>
	/// Write-mode flags that CloseExcelFileWrite reads to decide which XML elements still need
	/// closing.
	/// </summary>
	public static bool sheetdatastart = false;
	public static bool columndatastart = false;
	
	public static System.IO.StreamWriter streamWorksheet = null;
}

internal class Progress
{
	/// <summary>
	/// A stage moves from NOT_INITIALIZED to STARTED to INITIALIZED; the Reset methods set it back
	/// to the first value.
	/// </summary>
	internal enum State
	{
		CLRCEE_NOT_INITIALIZED,
		CLRCEE_STARTED,
		CLRCEE_INITIALIZED
	}
}

/// <summary>
/// A stack slot whose first four bytes hold the message handle's value; the GCHandle* casts above
/// read and write that int.
/// </summary>
internal struct LanguageSupport
{
	internal int gcHandle; // the GCHandle's value, kept as an int at this address
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initialized
}

internal class ThisModule
{
}

/// <summary>
/// Empty struct used only as the pointer type in the __FrameUnwindFilter signature.
/// </summary>
internal struct _EXCEPTION_POINTERS
{
}
