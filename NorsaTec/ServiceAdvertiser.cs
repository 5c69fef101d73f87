/*
 * Advertises the app's service on the local network, trying the Windows DNS-SD API in dnsapi.dll
 * first and falling back to MdnsAdvertiser when that registration returns null or throws. Start
 * chooses one path and sets Status to a message for the user, and Dispose tears down whichever
 * object exists, logging failures instead of rethrowing them. WindowsRegistration owns unmanaged
 * memory: the constructed service instance, the request structure, the marshalled strings and a
 * GCHandle passed to native code as the callback context. FreeNow releases all of these at most
 * once.
 */
using System.Runtime.InteropServices;
using NorsaTec.Protocol;

namespace NorsaTec;

internal sealed class ServiceAdvertiser : IDisposable
{
    private const int DnsRequestPending = 9506; // DNS_REQUEST_PENDING

    private WindowsRegistration? _windows;
    private MdnsAdvertiser? _fallback;

    public string Status { get; private set; }

    /// <summary>
    /// A null result and an exception from TryStart both lead to the fallback, while a successful
    /// Windows registration returns before the fallback is created.
    /// </summary>
    public void Start(string computerName, int port, string deviceId)
    {
        try
        {
            _windows = WindowsRegistration.TryStart(computerName, port, deviceId);
            if (_windows is not null)
            {
                Status = "Advertising with Windows DNS-SD.";
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed Windows registration leaves the protocol fallback running.
            AppLog.Write("DnsServiceRegister failed: " + ex);
        }

        // The fallback is started even when it cannot bind the mDNS port, and Status reports which
        // of the two cases happened.
        _fallback = new MdnsAdvertiser(computerName, port, deviceId);
        _fallback.Start();
        Status = _fallback.ListeningOnMdnsPort
            ? "Advertising over mDNS."
            : "mDNS port 5353 is in use. Announcing anyway; if the iPad cannot see this PC, allow the app in Windows Firewall and install the latest Windows update.";
    }

    /// <summary>
    /// Each teardown has its own try, so a failure while deregistering from Windows still lets the
    /// fallback stop. Nulling the fields makes a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        try { _windows?.Dispose(); }
        catch (Exception ex) { AppLog.Write("DNS deregister failed: " + ex); }
        _windows = null;
        try { _fallback?.Dispose(); }
        catch (Exception ex) { AppLog.Write("mDNS advertiser failed to stop: " + ex.Message); }
        _fallback = null;
    }

    // -----------------------------------------------------------------------------------
    // Windows built-in mDNS responder (dnsapi.dll). No Apple software installed.
    // -----------------------------------------------------------------------------------
    private sealed class WindowsRegistration : IDisposable
    {
        /// <summary>
        /// Native completion signature. The context is the GCHandle pointer stored in the request,
        /// and the instance passed in is freed by OnComplete.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void DNS_SERVICE_REGISTER_COMPLETE(uint status, IntPtr context, IntPtr instance);

        /// <summary>
        /// Sequential layout with this field order is required, because the struct is copied byte
        /// for byte into unmanaged memory with StructureToPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DNS_SERVICE_REGISTER_REQUEST
        {
            public uint Version;               // DNS_QUERY_REQUEST_VERSION1 = 1
            public uint InterfaceIndex;        // 0 = all
            public IntPtr pServiceInstance;
            public IntPtr pRegisterCompletionCallback;
            public IntPtr pQueryContext;
            public IntPtr hCredentials;
            public int unicastEnabled;         // FALSE
        }

        /// <summary>
        /// A zero return is treated as failure by TryStart. The keys and values arguments are
        /// arrays of pointers to UTF-16 strings.
        /// </summary>
        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DnsServiceConstructInstance(
            string serviceName, string hostName,
            IntPtr ip4, IntPtr ip6, ushort port, ushort priority, ushort weight,
            uint propertyCount, IntPtr keys, IntPtr values);

        [DllImport("dnsapi.dll")]
        private static extern int DnsServiceRegister(IntPtr request, IntPtr cancel);

        [DllImport("dnsapi.dll")]
        private static extern int DnsServiceDeRegister(IntPtr request, IntPtr cancel);

        [DllImport("dnsapi.dll")]
        private static extern void DnsServiceFreeInstance(IntPtr instance);

        /// <summary>
        /// Held in a field and passed to GC.KeepAlive in FreeNow, so the delegate behind the native
        /// function pointer stays reachable while dnsapi may still call it.
        /// </summary>
        private readonly DNS_SERVICE_REGISTER_COMPLETE _callback;
        private readonly DnsLifetime _lifetime = new();
        /// <summary>
        /// Set by Signal when the deregistration completion arrives, and waited on for up to 2
        /// seconds during Dispose.
        /// </summary>
        private readonly ManualResetEvent _done = new(false);
        /// <summary>
        /// Set by the registration's own completion, with its status in _registerStatus.
        /// </summary>
        private readonly ManualResetEvent _registered = new(false);
        /// <summary>
        /// Written by OnComplete on a native thread before _registered is set, and read by TryStart
        /// only after its wait succeeds.
        /// </summary>
        private uint _registerStatus;
        private readonly IntPtr _request;
        private readonly IntPtr _instance;
        private readonly IntPtr[] _strings;
        private readonly GCHandle _self;
        /// <summary>
        /// Becomes 1 just before DnsServiceDeRegister, which steers later completions to _done
        /// instead of _registered.
        /// </summary>
        private int _stopping;
        /// <summary>
        /// Guard flag for FreeNow: 0 until the first call, 1 afterwards.
        /// </summary>
        private int _freed;

        private WindowsRegistration(
            DNS_SERVICE_REGISTER_COMPLETE callback, IntPtr request, IntPtr instance,
            IntPtr[] strings, GCHandle self)
        {
            _callback = callback;
            _request = request;
            _instance = instance;
            _strings = strings;
            _self = self;
        }

        /// <summary>
        /// Returns null when the instance cannot be constructed or registration reports a failure.
        /// Exceptions from the construct call are rethrown only after the strings are freed.
        /// </summary>
        public static WindowsRegistration? TryStart(string computerName, int port, string deviceId)
        {
            string instance = ProtocolConstants.InstanceName(computerName) + "." + ProtocolConstants.ServiceTypeDns;
            // Trims the name and replaces spaces with hyphens, so " Office PC " becomes
            // "Office-PC.local". No other characters are changed.
            string host = computerName.Trim().Replace(' ', '-') + ".local";

            // Keys and values are parallel arrays, so key i pairs with value i, and the loop below
            // indexes both by the key count.
            string[] keys = { "txtvers", "proto", "name", "id", "pair", ProtocolConstants.FeatureTxtKey };
            string[] values = { "1", ProtocolConstants.ProtocolVersion.ToString(), computerName, deviceId, "1", ProtocolConstants.FeatureTxtValue };

            // Collects every unmanaged string allocation so one FreeStrings call can release them;
            // the registration keeps the array until FreeNow.
            var strings = new List<IntPtr>
            {
                Marshal.StringToHGlobalUni(instance),
                Marshal.StringToHGlobalUni(host),
            };
            var keyPtrs = new IntPtr[keys.Length];
            var valuePtrs = new IntPtr[values.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keyPtrs[i] = Marshal.StringToHGlobalUni(keys[i]);
                valuePtrs[i] = Marshal.StringToHGlobalUni(values[i]);
                strings.Add(keyPtrs[i]);
                strings.Add(valuePtrs[i]);
            }
            // The pointer arrays are needed only for the construct call, and the finally frees
            // them whether it succeeds, returns zero or throws.
            IntPtr keyArray = Marshal.AllocHGlobal(IntPtr.Size * keyPtrs.Length);
            IntPtr valueArray = Marshal.AllocHGlobal(IntPtr.Size * valuePtrs.Length);
            Marshal.Copy(keyPtrs, 0, keyArray, keyPtrs.Length);
            Marshal.Copy(valuePtrs, 0, valueArray, valuePtrs.Length);

            // The cast wraps ports above 65535, e.g. 70000 becomes 4464. Where the entry point is
            // missing the call throws, and the strings are freed before the exception leaves.
            IntPtr svcInstance;
            try
            {
                svcInstance = DnsServiceConstructInstance(instance, host,
                    IntPtr.Zero, IntPtr.Zero, (ushort)port, 0, 0,
                    (uint)keys.Length, keyArray, valueArray);
            }
            catch
            {
                FreeStrings(strings.ToArray());
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(keyArray);
                Marshal.FreeHGlobal(valueArray);
            }
            // A zero instance means construction failed, so the strings are freed and null sends
            // the caller to the mDNS fallback.
            if (svcInstance == IntPtr.Zero)
            {
                FreeStrings(strings.ToArray());
                return null;
            }

            // The handle starts on a placeholder because the registration object needs the request
            // memory first. It is retargeted to the registration before DnsServiceRegister, so the
            // callback can resolve it.
            GCHandle self = GCHandle.Alloc(new object());
            DNS_SERVICE_REGISTER_COMPLETE callback = OnComplete;
            var request = new DNS_SERVICE_REGISTER_REQUEST
            {
                Version = 1,
                InterfaceIndex = 0,
                pServiceInstance = svcInstance,
                pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
                pQueryContext = GCHandle.ToIntPtr(self),
                hCredentials = IntPtr.Zero,
                unicastEnabled = 0,
            };
            // The request goes into unmanaged memory because the same pointer is passed again to
            // DnsServiceDeRegister; FreeNow releases it.
            IntPtr requestMem = Marshal.AllocHGlobal(Marshal.SizeOf<DNS_SERVICE_REGISTER_REQUEST>());
            Marshal.StructureToPtr(request, requestMem, false);

            var registration = new WindowsRegistration(callback, requestMem, svcInstance, strings.ToArray(), self);
            self.Target = registration;
            int status = DnsServiceRegister(requestMem, IntPtr.Zero);
            // A pending registration reports its outcome through OnComplete; waiting for it up to
            // 2 seconds lets a failure, such as a name conflict, still fall back to mDNS.
            if (status == DnsRequestPending && registration._registered.WaitOne(TimeSpan.FromSeconds(2)))
            {
                status = (int)registration._registerStatus;
            }
            // A pending status whose 2-second wait timed out counts as success. Any other nonzero
            // status, including a failure reported through the callback, frees everything and
            // returns null.
            if (status != DnsRequestPending && status != 0)
            {
                AppLog.Write($"DnsServiceRegister status {status}");
                registration.FreeNow();
                return null;
            }
            return registration;
        }

        /// <summary>
        /// Gives DnsLifetime three steps: deregister, wait up to 2 seconds on _done, and free. If
        /// Stop throws, FreeNow is still attempted, and its guard makes a repeated call return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _lifetime.Stop(
                    deregister: () =>
                    {
                        // Set before deregistering, so a completion arriving during or after the
                        // call is treated as the deregistration one.
                        Interlocked.Exchange(ref _stopping, 1);
                        int status = DnsServiceDeRegister(_request, IntPtr.Zero);
                        // Zero and pending are both accepted, and any other status is only logged,
                        // so teardown continues either way.
                        switch (status)
                        {
                            case 0:
                            case DnsRequestPending:
                                break;
                            default:
                                AppLog.Write($"DnsServiceDeRegister status {status}");
                                break;
                        }
                    },
                    waitForCallback: () => _done.WaitOne(TimeSpan.FromSeconds(2)),
                    free: FreeNow);
            }
            catch (Exception ex)
            {
                AppLog.Write("DNS deregister failed: " + ex);
                try { FreeNow(); }
                catch (Exception cleanup) { AppLog.Write("DNS cleanup failed: " + cleanup.Message); }
            }
        }

        private void Signal()
        {
            _done.Set();
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first caller continue, whether it comes from a failed
        /// TryStart, Dispose or Dispose's catch.
        /// </summary>
        private void FreeNow()
        {
            if (Interlocked.Exchange(ref _freed, 1) != 0)
            {
                return;
            }
            if (_instance != IntPtr.Zero)
            {
                try { DnsServiceFreeInstance(_instance); }
                catch (Exception ex) { AppLog.Write("DnsServiceFreeInstance failed: " + ex.Message); }
            }
            if (_request != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_request);
            }
            FreeStrings(_strings);
            if (_self.IsAllocated)
            {
                _self.Free();
            }
            _done.Dispose();
            _registered.Dispose();
            // Placed last so the callback delegate stays reachable until every native resource has
            // been released.
            GC.KeepAlive(_callback);
        }

        /// <summary>
        /// Runs on a native thread, so every exception is swallowed rather than allowed to reach
        /// native code. The instance handed in is the caller's to free.
        /// </summary>
        private static void OnComplete(uint status, IntPtr context, IntPtr instance)
        {
            try
            {
                if (instance != IntPtr.Zero)
                {
                    DnsServiceFreeInstance(instance);
                }
                // The handle's target picks the route: while stopping, the completion signals
                // _done; otherwise the status is stored and _registered wakes the TryStart wait.
                var handle = GCHandle.FromIntPtr(context);
                if (handle.Target is WindowsRegistration r && Volatile.Read(ref r._stopping) == 1)
                {
                    r.Signal();
                }
                else if (handle.Target is WindowsRegistration registering)
                {
                    // The status is written before the event is set, so the waiter reads the value
                    // once WaitOne returns true.
                    registering._registerStatus = status;
                    registering._registered.Set();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Zero entries are skipped, and every other pointer is released with FreeHGlobal.
        /// </summary>
        private static void FreeStrings(IntPtr[] strings)
        {
            foreach (var p in strings)
            {
                if (p != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

    }
}
