/*
 * Connects to a vSphere server through VimClient, lists its virtual machines, and times how long
 * each selected machine takes to boot from a linked clone. Every public operation first runs
 * CheckConnection, which uses a lock shared by all instances and retries, unless noLocking is set.
 * A failed connection clears the cached client so that the next check rebuilds it. CheckRta first
 * calls CleanUp to delete leftover clones and snapshots. It then processes checked machines group
 * by group in BootOrder, running them in parallel within a group: snapshot, linked clone with
 * network cards disconnected, power on, wait for the guest host name and tools, then tear down.
 * Each VMwareVm's RunMessage and RunStatus track its progress, and GlobalCancellationToken stops
 * the run between or during groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using VMware.Vim;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QUAMEREL.DRCalculator.Core.DTO;
using QUAMEREL.RTACalculator.Core.Resources;
using ManagedObjectReference = VMware.Vim.ManagedObjectReference;
using ParallelOptions = System.Threading.Tasks.ParallelOptions;
using Task = System.Threading.Tasks.Task;

namespace QUAMEREL.DRCalculator.Core
{
    public class VMwareVirtualizationActions
    {
        /// <summary>
        /// Static, so one lock is shared by every instance. CheckConnection holds it across the
        /// whole retry sequence, which serializes connection checks from all instances unless
        /// noLocking is set.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// Milliseconds. It is both the pause between connection retries and the delay before each
        /// machine's check starts in CheckRta.
        /// </summary>
        private const int TIME_AMONG_RETRIES = 10000;
        private readonly bool noLocking;
        private readonly string vmwServerName;
        private readonly short port;
        private readonly string user;
        private readonly string password;
        /// <summary>
        /// Replaced by each GetVm call that gets a non-null result, including the GetVm inside
        /// CleanUp; a null query result leaves the previous list in place.
        /// </summary>
        public List<VMwareVm> VirtualMachinesList;
        /// <summary>
        /// Applied to VimService.Timeout only after login succeeds; connect and login run with
        /// their own fixed timeouts.
        /// </summary>
        private readonly int timeout;
        private readonly ILogManager iLogManager;
        private readonly short vmwRetryOperations;
        /// <summary>
        /// Cached connection. Null means the next CheckConnection builds and logs in a new client,
        /// and every failure inside ConnectionWrapper resets it to null.
        /// </summary>
        private VimClient vimClient;
        /// <summary>
        /// Created once in the constructor. A cancelled source stays cancelled, so later CheckRta
        /// calls stop before their first group unless a new source is assigned here.
        /// </summary>
        public CancellationTokenSource GlobalCancellationToken { get; set; }

        /// <summary>
        /// Connects during construction, so an unreachable or rejected server makes the constructor
        /// throw once CheckConnection runs out of retries. It also installs a plain
        /// SynchronizationContext on the constructing thread.
        /// </summary>
        public VMwareVirtualizationActions(string vmwServerName, short port, string user, string password,
            ILogManager logManager, bool noLocking, int timeout, short retryOperations)
        {
            // Only logManager is checked; a null one throws NullReferenceException, and the other
            // arguments are stored as given.
            if (logManager == null)
                throw new NullReferenceException("LogManager");
            GlobalCancellationToken = new CancellationTokenSource();
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            iLogManager = logManager;
            this.vmwServerName = vmwServerName;
            this.port = port;
            this.user = user;
            this.password = password;
            this.noLocking = noLocking;
            this.timeout = timeout;
            vmwRetryOperations = retryOperations;
            CheckConnection();
        }

        public void CheckConnection()
        {
            // The array binds to the object overload; the password is not among the logged values.
            iLogManager.Debug("CheckConnection", new object[]
            {
                vmwServerName,
                port,
                user,
                timeout,
                noLocking
            });

            // With noLocking the connection is tried once, without the lock and without retries.
            if (noLocking)
            {
                ConnectionWrapper();
            }
            else
            {
                var lockTaken = false;
                try
                {
                    // The lockTaken form makes the finally release the lock only if it was
                    // actually acquired.
                    Monitor.Enter(lockObject, ref lockTaken);
                    RetryExecution(ConnectionWrapper, vmwRetryOperations);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Runs command until it succeeds. retries is decremented before each attempt, and a
        /// failure is rethrown once the count has reached zero; otherwise the failure is logged and
        /// followed by a 10-second pause. For example, retries = 3 gives attempts at counts 2, 1
        /// and 0, so three tries and two pauses. A count of 0 or 1 gives a single try, and a
        /// negative count never runs the command.
        /// </summary>
        private void RetryExecution(Action command, short retries)
        {
            while (retries >= 0)
            {
                try
                {
                    retries--;
                    command.Invoke();
                    break;
                }
                catch (Exception ex)
                {
                    if (retries <= 0)
                        throw;
                    iLogManager.Debug(ex.Message);
                    Thread.Sleep(TIME_AMONG_RETRIES);
                }
            }
        }

        /// <summary>
        /// Reuses the cached client while a Datacenter query still answers. Otherwise it builds a
        /// new client, connects over HTTPS, logs in and rejects any server whose product name
        /// contains esx.
        /// </summary>
        private void ConnectionWrapper()
        {
            try
            {
                try
                {
                    // The cached client is probed with a Datacenter query; a null result or any
                    // exception drops it so that a fresh connection is made below.
                    if (vimClient != null)
                    {
                        var datacenters = vimClient.FindEntityViews(typeof (Datacenter), null, null, null);
                        if (datacenters == null)
                            throw new Exception();
                        return;
                    }
                }
                catch
                {
                    vimClient = null;
                }

                // Clears the default proxy for the whole process, which affects every later
                // WebRequest and not only this client.
                WebRequest.DefaultWebProxy = null;

                if (vimClient == null)
                {
                    vimClient = new VimClient();
                    iLogManager.Debug(Messages.messageVimClientInstance);
                }
                else
                {
                    if (vimClient.ServiceContent == null)
                    {
                        iLogManager.Debug(Messages.messageVimServiceContentNull);
                        vimClient = new VimClient();
                    }
                    else
                    {
                        iLogManager.Debug(Messages.messageVimServiceContentOK);
                        return;
                    }
                }

                iLogManager.Debug(Messages.messageVimClientConnection);
                // Connect runs on a background task with a 30-second service timeout, and the
                // caller waits at most 60 seconds for it.
                vimClient.ServiceTimeout = 30000;
                var task = Task.Factory.StartNew(() =>
                {
                    vimClient.Connect(vmwServerName, CommunicationProtocol.Https, (ushort) port);
                });
                // If Connect throws, Wait rethrows the error wrapped in an AggregateException,
                // which the handler below unwraps. If Connect merely runs past 60 seconds, Wait
                // returns false and the check below throws instead.
                task.Wait(60000);

                if (!task.IsCompleted)
                {
                    throw new Exception(Messages.exceptionVimClientTimeout);
                }

                // After connecting, the client-level timeout becomes 100 seconds, while login runs
                // with a 30-second web-service timeout.
                vimClient.ServiceTimeout = 100000;
                iLogManager.Debug(Messages.messageVimClientConnectionOk);
                vimClient.VimService.Timeout = 30000;
                iLogManager.Debug(Messages.messageVimClientAuthentication);
                var userSession = vimClient.Login(user, password);
                if (userSession == null)
                {
                    throw new Exception(string.Format(Messages.exceptionVimClientLoginFail, vmwServerName, port, user));
                }
                iLogManager.Debug(Messages.messageVimClientLoginOk);

                // Every later call on this client uses the caller-supplied timeout.
                vimClient.VimService.Timeout = timeout;

                // Any product name containing esx, in any case, makes the method throw and clear
                // the client even though login succeeded.
                var server = vimClient.ServiceContent.About.LicenseProductName;
                if (server.ToLower().Contains("esx"))
                {
                    throw new Exception("VMware vCenter Server is required to run this tool. Server is: " + server);
                }
            }
            catch (AggregateException ex)
            {
                // Takes the innermost of up to two wrapping levels, so a failure raised inside the
                // connect task surfaces with its own message.
                var ex1 = ex.InnerException.InnerException ?? ex.InnerException;
                iLogManager.Error(ex1.Message, ex1);
                vimClient = null;
                throw ex1;
            }
            catch (Exception ex)
            {
                // Logs the failure, drops the client so the next check starts over, and rethrows
                // so that RetryExecution can try again.
                iLogManager.Error(ex.Message, ex);
                vimClient = null;
                throw;
            }
        }

        /// <summary>
        /// Refreshes the connection and reads every VirtualMachine with only the name, guest,
        /// summary.guest and snapshot properties. Each one becomes a VMwareVm, and the list is also
        /// stored in VirtualMachinesList.
        /// </summary>
        public IList<VMwareVm> GetVm()
        {
            CheckConnection();
            var vms = vimClient.FindEntityViews(typeof (VirtualMachine), null, null,
                new[] {"name", "guest", "summary.guest", "snapshot"});

            // No machines found: returns a new empty list without touching VirtualMachinesList.
            if (vms == null)
            {
                return new List<VMwareVm>();
            }

            var vmArray = vms.Cast<VirtualMachine>();
            var toReturn = new List<VMwareVm>();
            foreach (var vm in vmArray)
            {
                VmToolsStatusDTO toolsStatus;

                // This switch lies outside the try below, so a failure reading the tools status
                // ends the whole call rather than marking one machine invalid.
                switch (vm.Summary.Guest.ToolsStatus)
                {
                    case VirtualMachineToolsStatus.toolsNotInstalled:
                        toolsStatus = VmToolsStatusDTO.ToolsNotInstalled;
                        break;
                    case VirtualMachineToolsStatus.toolsOld:
                        toolsStatus = VmToolsStatusDTO.ToolsOld;
                        break;
                    case VirtualMachineToolsStatus.toolsOk:
                        toolsStatus = VmToolsStatusDTO.ToolsOk;
                        break;
                    default:
                        toolsStatus = VmToolsStatusDTO.ToolsNotRunning;
                        break;
                }

                VirtualMachineSnapshotInfo vmSnap = null;
                var snapNum = 0;
                if (vm.Snapshot != null)
                {
                    vmSnap = vm.Snapshot;
                    // Counts only top-level snapshots; a tree with one root and two children gives
                    // 1.
                    snapNum = vm.Snapshot.RootSnapshotList.Count();
                }

                var vmToReturn = new VMwareVm();

                // Every listed machine starts with no run state and boot order 1, so CheckRta puts
                // all of them in one parallel group until BootOrder is changed.
                try
                {
                    vmToReturn.Moref = vm.MoRef.Value;
                    vmToReturn.Name = vm.Name;
                    vmToReturn.GuestFullName = vm.Guest.GuestFullName ?? "";
                    vmToReturn.VmTools = toolsStatus;
                    vmToReturn.SnapshotNum = snapNum;
                    vmToReturn.RunStatus = RunStatus.NONE;
                    vmToReturn.BootOrder = 1;
                    vmToReturn.Snapshot = vmSnap;
                }
                catch (Exception)
                {
                    // Fields set before the failing read keep their values, Name gets a
                    // placeholder, and the machine is still added to the list.
                    vmToReturn.Name = "Invalid Virtual Machine object";
                }
                toReturn.Add(vmToReturn);
            }

            VirtualMachinesList = toReturn;
            return toReturn;
        }

        /// <summary>
        /// Polls every 1.5 s until the guest reports a host name (and, with fullCheck, network
        /// info). Throws TimeoutException once timeOut milliseconds pass without a host name; a
        /// fourth refresh failure, or cancellation, also ends the loop.
        /// </summary>
        private void WaitForVirtualMachinePoweOn(VirtualMachine vm, int timeOut, bool fullCheck)
        {
            try
            {
                int retries = 3;
                var waited = Stopwatch.StartNew();

                do
                {
                    // Waits before the first refresh as well. The delay is cancellable, and a
                    // cancel surfaces from Wait as an AggregateException around an
                    // OperationCanceledException, which is handled below.
                    Task.Delay(1500, GlobalCancellationToken.Token).Wait();
                    try
                    {
                        vm.UpdateViewData();
                    }
                    catch (Exception)
                    {
                        retries--;

                        //throw only if something is really wrong
                        if (retries < 0)
                            throw;
                    }

                    // The timeout applies only while the host name is empty. Once a name is
                    // reported, a fullCheck wait for Net continues until the data arrives,
                    // refreshes fail too often, or the run is cancelled.
                    if (string.IsNullOrEmpty(vm.Guest.HostName) && waited.ElapsedMilliseconds >= timeOut)
                        throw new TimeoutException();
                } while (string.IsNullOrEmpty(vm.Guest.HostName) ||
                         (fullCheck && vm.Guest.Net == null));
               
            }
            catch (AggregateException ex)
            {
                // Exceptions that are not AggregateException, such as the TimeoutException above
                // or a refresh failure, bypass this handler and reach the caller unchanged.
                if (ex.InnerException is OperationCanceledException)
                    throw new Exception(String.Format("ERROR: {0}, code: 102", Messages.exceptionTimeoutExceeded));
                var ex1 = ex.InnerException.InnerException ?? ex.InnerException;
                throw ex1;
            }
        }

        /// <summary>
        /// Requires a powered-on machine whose tools are toolsOk or toolsOld. Any other power
        /// state, toolsNotInstalled and toolsNotRunning each throw with a message, while any other
        /// tools status returns without error. It reads the view as last refreshed, which for the
        /// clone is the refresh done in the wait loop.
        /// </summary>
        private void CheckVMTools(VirtualMachine vm)
        {
            if (vm.Runtime.PowerState != VirtualMachinePowerState.poweredOn)
            {
                throw new Exception(string.Format(Messages.messageVMNotPowerOn, vm.Runtime.PowerState));
            }
            if (vm.Guest.ToolsStatus != VirtualMachineToolsStatus.toolsOk &&
                vm.Guest.ToolsStatus != VirtualMachineToolsStatus.toolsOld)
            {
                switch (vm.Guest.ToolsStatus)
                {
                    case VirtualMachineToolsStatus.toolsNotInstalled:
                        throw new Exception(string.Format(Messages.exceptionVMwareToolsNotInstalled, vm.MoRef.Value));
                    case VirtualMachineToolsStatus.toolsNotRunning:
                        throw new Exception(string.Format(Messages.exceptionVMwareToolsNotRunning, vm.MoRef.Value));
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first snapshot named exactly QUAMEREL_RTA; snapId is
        /// not used.
        /// </summary>
        private static VirtualMachineSnapshotTree CheckSnapshotById(IEnumerable<VirtualMachineSnapshotTree> snapTree, string snapId)
        {
            if (snapTree == null) return null;
            VirtualMachineSnapshotTree rootRet = null;
            foreach (var snap in snapTree)
            {
                // The match is exact and case-sensitive, unlike RemoveRtaSnapshots, which accepts
                // any name containing quamerel_rta in any case.
                if (snap.Name.Equals("QUAMEREL_RTA"))
                {
                    rootRet = snap;
                    break;
                }
                rootRet = CheckSnapshotById(snap.ChildSnapshotList, snapId);
                if (rootRet != null) break;
            }
            return rootRet;
        }

        /// <summary>
        /// Removes every snapshot whose name contains quamerel_rta in any case, child snapshots
        /// included, and waits for each removal. It then descends into the children of the removed
        /// node, which come from the tree read beforehand.
        /// </summary>
        private void RemoveRtaSnapshots(IEnumerable<VirtualMachineSnapshotTree> snapTree)
        {
            foreach (var snap in snapTree)
            {
                if (snap.Name.ToLower().Contains("quamerel_rta"))
                {
                    var virtualMachineSnapshot = (VirtualMachineSnapshot) vimClient.GetView(snap.Snapshot, null);
                    // removeChildren is false, so only the matching snapshot is removed and its
                    // children remain; the second argument asks for disk consolidation.
                    virtualMachineSnapshot.RemoveSnapshot(false, true);
                }
                if (snap.ChildSnapshotList != null)
                    RemoveRtaSnapshots(snap.ChildSnapshotList);
            }
        }

        /// <summary>
        /// Measures, for each checked machine, the time from the start of the run until a linked
        /// clone of it reports a host name with working tools. It returns the whole run's duration
        /// in minutes. Unchecked machines are only reset.
        /// </summary>
        public double CheckRta(IEnumerable<VMwareVm> virtualMachines)
        {
            // Status is reset on every machine passed in, checked or not, before the connection or
            // cleanup can fail.
            foreach (var vm in virtualMachines)
            {
                vm.RunStatus = RunStatus.NONE;
                vm.RunMessage = "";
            }

            CheckConnection();
            // CleanUp removes clones and snapshots left by earlier runs. The stopwatch starts
            // afterwards, so cleanup time is not part of any result.
            CleanUp();
            var timeWatch = Stopwatch.StartNew();

            // Machines sharing a BootOrder form one group, and groups run in ascending order, each
            // only after the previous one has finished. With boot orders 1, 1 and 2, the two
            // order-1 machines run in parallel and the order-2 machine starts after both end.
            var orderedVmGroups = virtualMachines.Where(v => v.Checked).GroupBy(g => g.BootOrder).OrderBy(o => o.Key);

            foreach (var vmGroup in orderedVmGroups)
            {
                if (GlobalCancellationToken.IsCancellationRequested)
                    break;

                // The token lets Parallel.ForEach stop launching machines once a cancel is
                // requested.
                var paOptions = new ParallelOptions { CancellationToken = GlobalCancellationToken.Token };
                
                Action<VMwareVm> processVm = (vm) =>
                {
                    try
                    {
                        vm.RunMessage = "Starting";
                        vm.RunStatus = RunStatus.RUNNING;

                        // Every machine waits 10 seconds before touching the server, and this wait
                        // counts toward its VerificationTime.
                        Thread.Sleep(TIME_AMONG_RETRIES);

                        var vmMo = new ManagedObjectReference
                        {
                           Type="VirtualMachine" , Value=vm.Moref
                        };
                        vm.RunMessage = "1/6. Creating temporary snapshot...";

                        var VirtualMachineToClone = (VirtualMachine) vimClient.GetView(vmMo, null);

                        // The snapshot is taken without memory and without quiescing; it is the
                        // disk state the linked clone below is built from.
                        var theSnapshot = VirtualMachineToClone.CreateSnapshot("QUAMEREL_RTA",
                            "Created by QUAMEREL Virtual to measure RTA on this VM", false, false);
                        vm.SnapMoref = theSnapshot.Value;

                        vm.RunMessage = "2/6. Creating clone...";

                        // createNewChildDiskBacking gives the clone new child disks on top of the
                        // snapshot, placed on the source's first datastore, resource pool and
                        // host.
                        var CloneRelocateSettings = new VirtualMachineRelocateSpec
                        {
                            Datastore = VirtualMachineToClone.Datastore[0],
                            Pool = VirtualMachineToClone.ResourcePool,
                            Host = VirtualMachineToClone.Summary.Runtime.Host,
                            DiskMoveType =
                                VirtualMachineRelocateDiskMoveOptions.createNewChildDiskBacking.ToString()
                        };

                        var CloneCloneSettings = new VirtualMachineCloneSpec
                        {
                            Location = CloneRelocateSettings,
                            Snapshot = theSnapshot
                        };

                        // The .quamerel.rta suffix is what CleanUp later matches to find and
                        // destroy leftover clones.
                        var CloneMor = VirtualMachineToClone.CloneVM(VirtualMachineToClone.Parent,
                                                                        VirtualMachineToClone.Name + ".quamerel.rta",
                            CloneCloneSettings);
                        var VirtualMachineCloned = (VirtualMachine) vimClient.GetView(CloneMor, null);

                        vm.RunMessage = "3/6. Reconfiguring networks...";

                        var changes = new List<VirtualDeviceConfigSpec>();

                        // Every network card is set disconnected both now and at power-on, so the
                        // clone boots without network access.
                        foreach (var dev in VirtualMachineCloned.Config.Hardware.Device)
                        {
                            if (dev is VirtualEthernetCard)
                            {
                                dev.Connectable.StartConnected = false;
                                dev.Connectable.Connected = false;
                                var configSpec = new VirtualDeviceConfigSpec
                                {
                                    Device = dev,
                                    Operation = VirtualDeviceConfigSpecOperation.edit
                                };
                                changes.Add(configSpec);
                            }
                        }

                        // ReconfigVM is called only when at least one network card was found.
                        if (changes.Count > 0)
                        {
                            var spec = new VirtualMachineConfigSpec();
                            spec.DeviceChange = changes.ToArray();
                            VirtualMachineCloned.ReconfigVM(spec);
                        }

                        vm.RunMessage = "4/6. Starting VM...";
                        VirtualMachineCloned.PowerOnVM(VirtualMachineCloned.Summary.Runtime.Host);

                        vm.RunMessage = "5/6. Waiting for complete boot (VM tools)...";

                        // Polls for up to 60 seconds for a guest host name. fullCheck is false, so
                        // a missing Net does not prolong the wait.
                        WaitForVirtualMachinePoweOn(VirtualMachineCloned, 60000, false);
                        CheckVMTools(VirtualMachineCloned);

                        // Milliseconds since the run's stopwatch started, not since this machine
                        // started, so later groups include the time of earlier ones. For example,
                        // a machine verified 3 minutes into a group that starts 4 minutes into the
                        // run records about 420000.
                        vm.VerificationTime = timeWatch.ElapsedMilliseconds;

                        vm.RunMessage = "Removing linked clones";
                        // The clone is powered off and destroyed before the snapshot it was linked
                        // from is removed.
                        VirtualMachineCloned.PowerOffVM();
                        VirtualMachineCloned.Destroy();
                        var virtualMachineSnapshot = (VirtualMachineSnapshot) vimClient.GetView(theSnapshot, null);
                        virtualMachineSnapshot.RemoveSnapshot(false);

                        vm.RunMessage = "6/6. Virtual Machine RTA verification completed";
                        vm.RunStatus = RunStatus.OK;
                    }
                    catch (TimeoutException)
                    {
                        // A TimeoutException comes from the 60-second host-name wait, and any
                        // other failure lands in the general handler below. In both cases the
                        // clone and snapshot created so far stay in place until the next CleanUp.
                        vm.RunMessage = "ERROR: Hearbeat not running";
                        vm.RunStatus = RunStatus.ERROR;
                    }
                    catch (Exception ex)
                    {
                        vm.RunMessage = ex.Message;
                        vm.RunStatus = RunStatus.ERROR;
                    }
                };

                // Cancelled during the group: machines in flight stop at their guest wait, leaving
                // their clone and snapshot to the next CleanUp; the rest never start.
                try
                {
                    Parallel.ForEach(vmGroup, paOptions, processVm);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // On cancellation every checked machine is marked ERROR, including ones that had
            // already finished OK; their RunMessage is left as it was.
            if (GlobalCancellationToken.IsCancellationRequested)
            {
                virtualMachines
                    .Where(w => w.Checked)
                    .ToList()
                    .ForEach(f =>
                    {
                        f.RunStatus = RunStatus.ERROR;
                    });
            }
           
            // Covers the whole run from after CleanUp, including every machine's 10-second
            // pre-start delay.
            return timeWatch.Elapsed.TotalMinutes;
        }

        /// <summary>
        /// Destroys every machine returned for the clone-suffix filter whose name contains
        /// quamerel.rta, powering it off first if it is on. It then re-reads the machine list and
        /// removes RTA snapshots from every tree. It always returns 0, and failures propagate as
        /// exceptions.
        /// </summary>
        public int CleanUp()
        {
            CheckConnection();
            var filterNv = new NameValueCollection();
            filterNv.Add("name", "quamerel.rta$");
            var vms = vimClient.FindEntityViews(typeof (VirtualMachine), null, filterNv, null);
            if (vms != null)
            {
                foreach (var vm in vms)
                {
                    var virtMachine = (VirtualMachine) vm;
                    // The filter result is checked again, and only names containing the literal
                    // text quamerel.rta are destroyed.
                    if (virtMachine.Name.Contains("quamerel.rta"))
                    {
                        if (virtMachine.Runtime.PowerState == VirtualMachinePowerState.poweredOn)
                        {
                            virtMachine.PowerOffVM();
                        }
                        virtMachine.Destroy();
                    }
                }
            }
            // GetVm reconnects and replaces VirtualMachinesList, so the snapshot trees read here
            // reflect the state after the clones above were destroyed.
            var virtualMachines = GetVm();
            foreach (var virtualMachine in virtualMachines)
            {
                if (virtualMachine.Snapshot != null)
                {
                    // Machines with a null Snapshot are skipped; for the rest, RemoveRtaSnapshots
                    // walks the whole tree, children included.
                    RemoveRtaSnapshots(virtualMachine.Snapshot.RootSnapshotList);
                }
            }
            return 0;
        }
    }
}
