/*
 * Advertises one DNS-SD service instance through the Windows dnsapi functions, with one
 * registration for each usable IPv4 address on active Ethernet or Wi-Fi interfaces, or a single
 * registration on interface index 0 when none is found. StartAsync builds the candidates and
 * creates a NativeRegistration for each. Each NativeRegistration owns its unmanaged request,
 * service instance, address buffer, TXT data and a GCHandle that is passed to Windows as the query
 * context. The static completion callback uses that handle to find its registration: the first
 * callback reports the registration result, and a later one completes deregistration once
 * BeginDeregistration has run. StopAsync takes and clears the registration list under a lock, then
 * deregisters all of them concurrently, waiting up to 8 seconds for each confirmation.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using WaveLinkControl.Windows.Diagnostics;

namespace WaveLinkControl.Windows.DnsSd;

/// <summary>Advertises `_wavelinkbridge._tcp.local` through Windows DNS-SD on eligible LAN interfaces.</summary>
internal sealed class WindowsDnsSdAdvertiser : IServiceAdvertiser
{
    private JsonFileLog log;
    /// <summary>
    /// Interface index 0 with a null Address is the fallback entry for all interfaces, and it sends
    /// no IPv4 address to DnsServiceConstructInstance.
    /// </summary>
    private sealed record RegistrationCandidate(uint InterfaceIndex, IPAddress? Address, string Name);
    private const uint RegisterRequestVersion1 = 1;
    /// <summary>
    /// Register and deregister calls accept this status as well as 0 as a started request; any
    /// other status is treated as a Win32 error code.
    /// </summary>
    private const uint DnsRequestPending = 9506;
    /// <summary>
    /// Guards the registrations list, which StartAsync adds to and StopAsync empties, and the
    /// IsAdvertising value derived from it.
    /// </summary>
    private readonly object registrationGate;
    private readonly List<NativeRegistration> registrations;

    /// <summary>Creates an advertiser that logs non-secret native registration milestones.</summary>
    public WindowsDnsSdAdvertiser(JsonFileLog log)
    {
        this.log = log;
        registrationGate = new object();
        registrations = [];
    }

    /// <summary>Gets whether native registration requests are outstanding or active.</summary>
    public bool IsAdvertising { get; private set; }

    /// <summary>Gets the unique DNS-SD service instance name.</summary>
    public string? InstanceName { get; private set; }

    /// <summary>
    /// Does all its work synchronously and returns a completed task. It throws only when no
    /// candidate could be registered; failures on some interfaces are only logged. It returns at
    /// once while IsAdvertising is already true.
    /// </summary>
    public Task StartAsync(ushort port, CancellationToken cancellationToken)
    {
        if (IsAdvertising)
        {
            return Task.CompletedTask;
        }

        if (!OperatingSystem.IsWindows())
        {
            log.Info("dnssd", "dnssd.skipped_non_windows", "DNS-SD registration is skipped outside Windows.");
            return Task.CompletedTask;
        }

        // Set before any registration because OnRegisterComplete adds it to its log entries, which
        // can come from a native callback.
        InstanceName = "Wave Link Control on " + Environment.MachineName + "._wavelinkbridge._tcp.local";
        List<RegistrationCandidate> candidates = GetRegistrationCandidates();
        if (candidates.Count == 0)
        {
            log.Warning("dnssd", "dnssd.no_lan_interfaces", "No active Wi-Fi or Ethernet IPv4 interface was available for DNS-SD registration.");
            // With no LAN address, one request is still made with interface index 0 and no
            // address, so that the service is still offered.
            candidates.Add(new RegistrationCandidate(0, null, "all interfaces"));
        }

        List<Exception> failures = [];
        foreach (RegistrationCandidate candidate in candidates)
        {
            // The constructor already allocates the request memory and the GCHandle, so the catch
            // block must dispose the registration on any failure.
            NativeRegistration registration = new(this, port, candidate);
            try
            {
                registration.CreateInstance(InstanceName);
                uint status = NativeDnsSd.DnsServiceRegister(registration.Request, nint.Zero);
                if (status is not 0 and not DnsRequestPending)
                {
                    throw new Win32Exception((int)status);
                }

                // A registration is stored only after Windows accepts the request, so StopAsync
                // deregisters only requests that were started.
                lock (registrationGate)
                {
                    registrations.Add(registration);
                }

                log.Info(
                    "dnssd",
                    "dnssd.registration_requested",
                    "Requested Windows DNS-SD registration for a LAN interface.",
                    new Dictionary<string, object?>
                    {
                        ["instanceName"] = InstanceName,
                        ["serviceType"] = "_wavelinkbridge._tcp.local",
                        ["port"] = port,
                        ["nativeResult"] = status,
                        ["interface"] = candidate.Name,
                        ["interfaceIndex"] = candidate.InterfaceIndex,
                        ["address"] = candidate.Address?.ToString()
                    });
            }
            catch (Exception exception)
            {
                registration.Dispose();
                failures.Add(exception);
                log.Error(
                    "dnssd",
                    "dnssd.interface_registration_failed",
                    "Windows DNS-SD registration could not be started on a LAN interface.",
                    exception,
                    new Dictionary<string, object?>
                    {
                        ["port"] = port,
                        ["interface"] = candidate.Name,
                        ["interfaceIndex"] = candidate.InterfaceIndex,
                        ["address"] = candidate.Address?.ToString()
                    });
            }
        }

        lock (registrationGate)
        {
            // Example: with two candidates where one register call fails, the count is 1, so
            // IsAdvertising is true and the failure stays in the log only.
            IsAdvertising = registrations.Count > 0;
        }

        if (!IsAdvertising)
        {
            // Cleared so a failed start exposes no instance name. The AggregateException holds one
            // exception for each candidate that was tried.
            InstanceName = null;
            throw new AggregateException("Windows DNS-SD registration failed on every active LAN interface.", failures);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Taking and clearing the list under the lock hands each registration to one caller, so a
    /// second concurrent call finds it empty. On that empty path IsAdvertising and InstanceName are
    /// left as they are.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        NativeRegistration[] active;
        lock (registrationGate)
        {
            active = registrations.ToArray();
            registrations.Clear();
        }

        if (active.Length == 0)
        {
            return;
        }

        try
        {
            // All deregistrations run at once. A caller cancellation rethrown by any of them
            // surfaces here after the others finish, and the finally block still resets the state.
            await Task.WhenAll(active.Select(item => StopRegistrationAsync(item, cancellationToken))).ConfigureAwait(false);
        }
        finally
        {
            IsAdvertising = false;
            InstanceName = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task StopRegistrationAsync(NativeRegistration active, CancellationToken cancellationToken)
    {
        // Must come before DnsServiceDeRegister. Only then does Complete route a second or later
        // callback to the deregistration task. If the registration callback has not arrived yet,
        // the next callback still counts as the registration result.
        active.BeginDeregistration();
        // Off Windows nothing was ever registered, because StartAsync returns early there, so 0
        // stands for an accepted request.
        uint status = OperatingSystem.IsWindows() ? NativeDnsSd.DnsServiceDeRegister(active.Request, nint.Zero) : 0;
        Dictionary<string, object?> details = new()
        {
            ["nativeResult"] = status,
            ["interface"] = active.Candidate.Name,
            ["interfaceIndex"] = active.Candidate.InterfaceIndex,
            ["address"] = active.Candidate.Address?.ToString()
        };
        switch (status)
        {
            case 0 or DnsRequestPending:
                log.Info("dnssd", "dnssd.deregistration_requested", "Requested Windows DNS-SD deregistration.", details);
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked source cancels either when the caller's token does or after 8
                    // seconds, whichever is first.
                    timeout.CancelAfter(TimeSpan.FromSeconds(8));
                    try
                    {
                        // WaitAsync stops only the waiting; the completion task can still receive
                        // the native result later.
                        uint completionStatus = await active.DeregistrationCompleted.WaitAsync(timeout.Token).ConfigureAwait(false);
                        details["nativeResult"] = completionStatus;
                        if (completionStatus == 0)
                        {
                            log.Info("dnssd", "dnssd.deregistered", "Windows confirmed DNS-SD deregistration.", details);
                        }
                        else
                        {
                            log.Warning(
                                "dnssd",
                                "dnssd.deregistration_completion_failed",
                                "Windows completed DNS-SD deregistration with an error.",
                                new Win32Exception((int)completionStatus),
                                details);
                        }

                        // Disposal happens here only after the callback has delivered a result for
                        // this request.
                        active.Dispose();
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Freeing is postponed until the callback completes the task. If it never
                        // arrives, the memory and the GCHandle stay allocated.
                        active.DisposeAfterDeregistration();
                        log.Warning(
                            "dnssd",
                            "dnssd.deregistration_timed_out",
                            "DNS-SD deregistration callback did not arrive within the safety window; native state remains rooted until it does.",
                            null,
                            details);
                    }
                    catch (OperationCanceledException)
                    {
                        // Same postponed disposal, but the cancellation is rethrown so StopAsync
                        // observes it.
                        active.DisposeAfterDeregistration();
                        throw;
                    }
                }

                break;
            // Windows rejected the deregistration at once, so no callback is awaited and the
            // native state is freed immediately.
            default:
                log.Warning("dnssd", "dnssd.deregistration_failed", "Windows DNS-SD deregistration failed.", new Win32Exception((int)status), details);
                active.Dispose();
                break;
        }
    }

    /// <summary>
    /// Runs on whatever thread delivers the first native callback for a registration. It only logs
    /// and does not change IsAdvertising.
    /// </summary>
    private void OnRegisterComplete(NativeRegistration registration, uint status)
    {
        var details = new Dictionary<string, object?>
        {
            ["instanceName"] = InstanceName,
            ["interface"] = registration.Candidate.Name,
            ["interfaceIndex"] = registration.Candidate.InterfaceIndex,
            ["address"] = registration.Candidate.Address?.ToString(),
            ["nativeResult"] = status
        };

        if (status == 0)
        {
            log.Info("dnssd", "dnssd.registered", "Windows confirmed DNS-SD service registration.", details);
        }
        else
        {
            log.Error(
                "dnssd",
                "dnssd.registration_completion_failed",
                "Windows DNS-SD registration completion reported an error.",
                new Win32Exception((int)status),
                details);
        }
    }

    private static List<RegistrationCandidate> GetRegistrationCandidates()
    {
        List<RegistrationCandidate> candidates = [];
        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
        {
            bool isLanInterface = network.OperationalStatus == OperationalStatus.Up
                && network.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211;
            if (!isLanInterface)
            {
                continue;
            }

            IPInterfaceProperties properties;
            IPv4InterfaceProperties? ipv4Properties;
            try
            {
                properties = network.GetIPProperties();
                ipv4Properties = properties.GetIPv4Properties();
            }
            catch (NetworkInformationException)
            {
                // The interface can change state while the candidate set is being built.
                continue;
            }

            // A null value means the interface has no IPv4 configuration, and the candidate's
            // interface index comes from these properties.
            if (ipv4Properties is null)
            {
                continue;
            }

            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                if (address.AddressFamily != AddressFamily.InterNetwork
                    || IPAddress.IsLoopback(address)
                    || address.GetAddressBytes() is [169, 254, _, _])
                {
                    continue;
                }

                candidates.Add(new RegistrationCandidate((uint)ipv4Properties.Index, address, network.Name));
            }
        }

        // Removes repeated index and address pairs, then sorts by interface name ignoring case.
        // The stable sort keeps the address order within one interface.
        return candidates
            .DistinctBy(candidate => (candidate.InterfaceIndex, candidate.Address))
            .OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Owns native requests and the text records that must outlive a pending registration.</summary>
    private sealed class NativeRegistration : IDisposable
    {
        private readonly WindowsDnsSdAdvertiser owner;
        /// <summary>
        /// The handle keeps this object reachable while Windows holds its pointer as the query
        /// context; Dispose frees it.
        /// </summary>
        private readonly GCHandle registrationHandle;
        /// <summary>
        /// Kept in a field so the delegate behind the unmanaged function pointer is not collected
        /// while registered.
        /// </summary>
        private readonly NativeDnsSd.RegisterCompleteCallback callback;
        /// <summary>
        /// Continuations run asynchronously so waiters do not resume on the native callback thread
        /// inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<uint> deregistrationCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private nint instance;
        private nint ipv4Address;
        private NativeDnsSdTxtProperties? txtProperties;
        private int isDeregistering;
        /// <summary>
        /// Counts callbacks so the first one can be read as the registration result and later ones
        /// as deregistration results.
        /// </summary>
        private int callbackCount;
        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool disposed;

        public NativeRegistration(WindowsDnsSdAdvertiser owner, ushort port, RegistrationCandidate candidate)
        {
            this.owner = owner;
            Port = port;
            Candidate = candidate;
            registrationHandle = GCHandle.Alloc(this);
            callback = Complete;
            // The memory stays uninitialized until CreateInstance writes the request struct into
            // it. It must be filled before DnsServiceRegister sees it.
            Request = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeDnsSd.DnsServiceRegisterRequest>());
        }

        public ushort Port { get; }

        public RegistrationCandidate Candidate { get; }

        public nint Request { get; }

        /// <summary>
        /// Must run before DnsServiceRegister. It builds the TXT data, copies the address into
        /// unmanaged memory and constructs the native instance. The request then points at that
        /// instance, the callback and this object's handle.
        /// </summary>
        public void CreateInstance(string fullInstanceName)
        {
            txtProperties = new NativeDnsSdTxtProperties(WindowsDnsSdTxtProperties.Create(Environment.MachineName));
            if (Candidate.Address is not null)
            {
                byte[] address = Candidate.Address.GetAddressBytes();
                // For IPv4 this copies the 4 address bytes in network order.
                ipv4Address = Marshal.AllocCoTaskMem(address.Length);
                Marshal.Copy(address, 0, ipv4Address, address.Length);
            }

            // No IPv6 address is given, and priority and weight are both 0. In the fallback case
            // the IPv4 pointer is zero.
            instance = NativeDnsSd.DnsServiceConstructInstance(
                fullInstanceName,
                Environment.MachineName + ".local",
                ipv4Address,
                nint.Zero,
                Port,
                0,
                0,
                txtProperties.Count,
                txtProperties.Keys,
                txtProperties.Values);
            if (instance == nint.Zero)
            {
                // Valid because the import sets SetLastError.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // fDeleteOld is false because the block is freshly allocated and holds no earlier
            // struct to free.
            Marshal.StructureToPtr(
                new NativeDnsSd.DnsServiceRegisterRequest
                {
                    Version = RegisterRequestVersion1,
                    InterfaceIndex = Candidate.InterfaceIndex,
                    ServiceInstance = instance,
                    RegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
                    QueryContext = GCHandle.ToIntPtr(registrationHandle),
                    Credentials = nint.Zero,
                    UnicastEnabled = false
                },
                Request,
                fDeleteOld: false);
        }

        public Task<uint> DeregistrationCompleted => deregistrationCompleted.Task;

        public void BeginDeregistration()
        {
            // The interlocked write pairs with the Volatile.Read in Complete, which may run on
            // another thread.
            Interlocked.Exchange(ref isDeregistering, 1);
        }

        /// <summary>
        /// Disposes once the deregistration task completes with any result. If it never completes,
        /// Dispose never runs.
        /// </summary>
        public void DisposeAfterDeregistration()
        {
            _ = deregistrationCompleted.Task.ContinueWith(
                _ => Dispose(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Trace: callback 1 logs the registration result. Callback 2 after BeginDeregistration
        /// sets the deregistration result. Callback 2 before it is ignored, as is any callback
        /// after the task has a result.
        /// </summary>
        private static void Complete(uint status, nint queryContext, nint serviceInstance)
        {
            // A zero context cannot be turned back into a GCHandle, so such callbacks are ignored.
            if (queryContext == nint.Zero)
            {
                return;
            }

            GCHandle handle = GCHandle.FromIntPtr(queryContext);
            if (handle.Target is NativeRegistration registration)
            {
                if (Interlocked.Increment(ref registration.callbackCount) == 1)
                {
                    registration.owner.OnRegisterComplete(registration, status);
                }
                else if (Volatile.Read(ref registration.isDeregistering) != 0)
                {
                    registration.deregistrationCompleted.TrySetResult(status);
                }
            }
        }

        /// <summary>
        /// Frees the service instance, address buffer, TXT data, request block and handle. Each
        /// pointer is zeroed so a second pass cannot free it again.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (instance != nint.Zero)
            {
                NativeDnsSd.DnsServiceFreeInstance(instance);
                instance = nint.Zero;
            }

            if (ipv4Address != nint.Zero)
            {
                Marshal.FreeCoTaskMem(ipv4Address);
                ipv4Address = nint.Zero;
            }

            txtProperties?.Dispose();
            txtProperties = null;
            Marshal.FreeCoTaskMem(Request);
            if (registrationHandle.IsAllocated)
            {
                registrationHandle.Free();
            }
        }
    }

    /// <summary>Minimal native declarations required for public DNS-SD registration.</summary>
    private static class NativeDnsSd
    {
        /// <summary>
        /// Sequential layout keeps the field order the native register call reads from the request
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DnsServiceRegisterRequest
        {
            public uint Version;
            public uint InterfaceIndex;
            public nint ServiceInstance;
            public nint RegisterCompletionCallback;
            public nint QueryContext;
            public nint Credentials;
            /// <summary>
            /// Marshals as a 4-byte Win32 BOOL rather than a 1-byte value.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool UnicastEnabled;
        }

        /// <summary>
        /// Gives the function pointer the platform's default Windows calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void RegisterCompleteCallback(uint status, nint queryContext, nint serviceInstance);

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceRegister", ExactSpelling = true)]
        public static extern uint DnsServiceRegister(nint request, nint cancel);

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceDeRegister", ExactSpelling = true)]
        public static extern uint DnsServiceDeRegister(nint request, nint cancel);

        /// <summary>
        /// Unicode passes both strings as UTF-16, and SetLastError makes the failure code available
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceConstructInstance", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        public static extern nint DnsServiceConstructInstance(
            string serviceInstance,
            string hostName,
            nint ipv4Address,
            nint ipv6Address,
            ushort port,
            ushort priority,
            ushort weight,
            uint propertyCount,
            nint keys,
            nint values);

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceFreeInstance", ExactSpelling = true)]
        public static extern void DnsServiceFreeInstance(nint instance);
    }
}
