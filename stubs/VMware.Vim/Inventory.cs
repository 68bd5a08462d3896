// Stand-in for a vCenter server (see README.md): one in-memory inventory per server name, read on
// first connect from the JSON file named by VIM_INVENTORY, else from inventory.json beside this
// assembly, and never written back. It lasts for the process and every VimClient shares it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VMware.Vim
{
    internal class InventoryFile
    {
        public List<Inventory> Servers { get; set; } = new List<Inventory>();
    }

    internal class UserRecord
    {
        public string User { get; set; }
        public string Password { get; set; }
    }

    internal class SnapshotRecord
    {
        public string Name { get; set; }
        public List<SnapshotRecord> Children { get; set; } = new List<SnapshotRecord>();
        internal string Moref;
    }

    internal class VmRecord
    {
        public string Name { get; set; }
        public string GuestFullName { get; set; }
        public string HostName { get; set; }
        public VirtualMachineToolsStatus? ToolsStatus { get; set; }
        public VirtualMachinePowerState PowerState { get; set; }
        public int Nics { get; set; }
        public int BootSeconds { get; set; }
        public List<SnapshotRecord> Snapshots { get; set; } = new List<SnapshotRecord>();

        internal string Moref;
        /// <summary>The machine whose guest this one boots: itself, or a clone's source.</summary>
        internal VmRecord Source;
        /// <summary>The source's snapshot that a linked clone stands on.</summary>
        internal string BaseSnapshot;
        internal DateTime? PoweredOnAt;
        /// <summary>Network cards; the card at index i has the device key 4000 + i.</summary>
        internal List<VirtualDeviceConnectInfo> Cards;

        internal bool Booted
        {
            // Booting here is only a timer: the guest counts as up once the BootSeconds of the
            // machine it boots from have passed since power-on, with no guest behind it.
            get { return PoweredOnAt != null && DateTime.UtcNow >= PoweredOnAt.Value.AddSeconds(Source.BootSeconds); }
        }
    }

    internal class Inventory
    {
        private const int FirstCardKey = 4000;
        private static readonly Dictionary<string, Inventory> Servers =
            new Dictionary<string, Inventory>(StringComparer.OrdinalIgnoreCase);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
        private int lastId;

        public string Name { get; set; }
        public string Product { get; set; }
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<VmRecord> Vms { get; set; } = new List<VmRecord>();

        /// <summary>The server of that name; an unknown name fails as a host lookup would.</summary>
        internal static Inventory Find(string serverName)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(serverName, out var server))
                {
                    var path = Environment.GetEnvironmentVariable("VIM_INVENTORY");
                    if (string.IsNullOrEmpty(path))
                        path = Path.Combine(Path.GetDirectoryName(typeof(Inventory).Assembly.Location), "inventory.json");
                    var file = JsonSerializer.Deserialize<InventoryFile>(File.ReadAllText(path), JsonOptions);
                    server = file.Servers.FirstOrDefault(s => string.Equals(s.Name, serverName, StringComparison.OrdinalIgnoreCase));
                    if (server == null)
                        throw new WebException("The remote name could not be resolved: '" + serverName + "'",
                            WebExceptionStatus.NameResolutionFailure);
                    foreach (var vm in server.Vms)
                    {
                        vm.Moref = server.NewId("vm");
                        vm.Source = vm;
                        vm.PoweredOnAt = vm.PowerState == VirtualMachinePowerState.poweredOn ? DateTime.MinValue : (DateTime?) null;
                        vm.Cards = Enumerable.Range(0, vm.Nics)
                            .Select(i => new VirtualDeviceConnectInfo { Connected = true, StartConnected = true }).ToList();
                        server.NameSnapshots(vm.Snapshots);
                    }
                    Servers[serverName] = server;
                }
                return server;
            }
        }

        private string NewId(string prefix)
        {
            return prefix + "-" + ++lastId;
        }

        private void NameSnapshots(IEnumerable<SnapshotRecord> snapshots)
        {
            foreach (var snapshot in snapshots)
            {
                snapshot.Moref = NewId("snapshot");
                NameSnapshots(snapshot.Children);
            }
        }

        private static ManagedObjectReference Ref(string type, string value)
        {
            return new ManagedObjectReference { Type = type, Value = value };
        }

        /// <summary>Views and clones get their own copy of a card's connection settings.</summary>
        private static VirtualDeviceConnectInfo Copy(VirtualDeviceConnectInfo connectable)
        {
            return new VirtualDeviceConnectInfo { Connected = connectable.Connected, StartConnected = connectable.StartConnected };
        }

        private static Exception NotFound(string moref)
        {
            return new InvalidOperationException("The object '" + moref + "' has already been deleted or has not been completely created.");
        }

        private VmRecord Vm(string moref)
        {
            return Vms.FirstOrDefault(v => v.Moref == moref) ?? throw NotFound(moref);
        }

        /// <summary>The list, of the given tree, that holds the snapshot, or null.</summary>
        private static List<SnapshotRecord> ListOf(List<SnapshotRecord> list, string moref)
        {
            if (list.Any(s => s.Moref == moref))
                return list;
            return list.Select(s => ListOf(s.Children, moref)).FirstOrDefault(l => l != null);
        }

        private List<SnapshotRecord> FindSnapshot(string moref)
        {
            return Vms.Select(v => ListOf(v.Snapshots, moref)).FirstOrDefault(l => l != null) ?? throw NotFound(moref);
        }

        private static IEnumerable<SnapshotRecord> Tree(SnapshotRecord snapshot)
        {
            return new[] { snapshot }.Concat(snapshot.Children.SelectMany(Tree));
        }

        private static VirtualMachineSnapshotTree[] TreeView(IEnumerable<SnapshotRecord> snapshots)
        {
            return snapshots.Select(s => new VirtualMachineSnapshotTree
            {
                Name = s.Name,
                Snapshot = Ref("VirtualMachineSnapshot", s.Moref),
                ChildSnapshotList = TreeView(s.Children)
            }).ToArray();
        }

        internal List<EntityViewBase> FindViews(VimClient client, Type viewType, string namePattern)
        {
            lock (this)
            {
                // Only datacenter and machine views are served, and the datacenter is one fixed
                // reference. Any other view type throws NotSupportedException, whereas vCenter can
                // list every managed entity type.
                if (viewType == typeof(Datacenter))
                    return new List<EntityViewBase> { new Datacenter { Client = client, MoRef = Ref("Datacenter", "datacenter-1") } };
                if (viewType != typeof(VirtualMachine))
                    throw new NotSupportedException(viewType.Name);
                return Vms.Where(v => namePattern == null || Regex.IsMatch(v.Name, namePattern))
                    .Select(v => (EntityViewBase) GetView(client, Ref("VirtualMachine", v.Moref))).ToList();
            }
        }

        internal ViewBase GetView(VimClient client, ManagedObjectReference moRef)
        {
            lock (this)
            {
                if (moRef.Type == "VirtualMachineSnapshot")
                {
                    FindSnapshot(moRef.Value);
                    return new VirtualMachineSnapshot { Client = client, MoRef = Ref(moRef.Type, moRef.Value) };
                }
                var view = new VirtualMachine { Client = client, MoRef = Ref("VirtualMachine", moRef.Value) };
                Fill(view);
                return view;
            }
        }

        /// <summary>Reads the machine's current state into the view.</summary>
        internal void Fill(VirtualMachine view)
        {
            lock (this)
            {
                var vm = Vm(view.MoRef.Value);
                var booted = vm.Booted;
                var tools = booted ? vm.Source.ToolsStatus : VirtualMachineToolsStatus.toolsNotRunning;
                // Every machine reports the same fixed host reference, and below the same
                // datastore, resource pool and folder, rather than where vCenter has actually
                // placed it.
                var runtime = new VirtualMachineRuntimeInfo { PowerState = vm.PowerState, Host = Ref("HostSystem", "host-1") };
                view.Name = vm.Name;
                view.Guest = new GuestInfo
                {
                    GuestFullName = vm.GuestFullName,
                    HostName = booted ? vm.Source.HostName : null,
                    ToolsStatus = tools,
                    Net = booted ? vm.Cards.Select(c => new GuestNicInfo()).ToArray() : null
                };
                view.Summary = new VirtualMachineSummary
                {
                    Guest = new VirtualMachineGuestSummary { ToolsStatus = tools },
                    Runtime = runtime
                };
                view.Runtime = runtime;
                view.Snapshot = vm.Snapshots.Count == 0
                    ? null
                    : new VirtualMachineSnapshotInfo { RootSnapshotList = TreeView(vm.Snapshots) };
                view.Config = new VirtualMachineConfigInfo
                {
                    Hardware = new VirtualHardware
                    {
                        Device = vm.Cards.Select((c, i) => (VirtualDevice) new VirtualEthernetCard
                        {
                            Key = FirstCardKey + i,
                            Connectable = Copy(c)
                        }).ToArray()
                    }
                };
                view.Datastore = new[] { Ref("Datastore", "datastore-1") };
                view.ResourcePool = Ref("ResourcePool", "resgroup-1");
                view.Parent = Ref("Folder", "group-v1");
            }
        }

        internal ManagedObjectReference CreateSnapshot(string vmMoref, string name)
        {
            lock (this)
            {
                // The snapshot is always added as a new root, not as a child of the current
                // snapshot as vCenter does it.
                var snapshot = new SnapshotRecord { Name = name, Moref = NewId("snapshot") };
                Vm(vmMoref).Snapshots.Add(snapshot);
                return Ref("VirtualMachineSnapshot", snapshot.Moref);
            }
        }

        /// <summary>Adds a powered-off linked clone that stands on one of the source's snapshots.</summary>
        internal ManagedObjectReference CloneVm(string vmMoref, string name, VirtualMachineCloneSpec spec)
        {
            lock (this)
            {
                var source = Vm(vmMoref);
                if (!source.Snapshots.SelectMany(Tree).Any(s => s.Moref == spec.Snapshot?.Value))
                    throw new InvalidOperationException("The snapshot is not one of " + source.Name + "'s.");
                // The clone appears at once, powered off and tied to the given snapshot. The
                // spec's location and disk move type are not read, while vCenter honours them.
                var clone = new VmRecord
                {
                    Name = name,
                    GuestFullName = source.GuestFullName,
                    PowerState = VirtualMachinePowerState.poweredOff,
                    Moref = NewId("vm"),
                    Source = source,
                    BaseSnapshot = spec.Snapshot.Value,
                    Cards = source.Cards.Select(Copy).ToList()
                };
                Vms.Add(clone);
                return Ref("VirtualMachine", clone.Moref);
            }
        }

        /// <summary>Applies each edited device's connection settings to the card with its key.</summary>
        internal void ReconfigVm(string vmMoref, VirtualMachineConfigSpec spec)
        {
            lock (this)
            {
                var vm = Vm(vmMoref);
                foreach (var change in spec.DeviceChange ?? new VirtualDeviceConfigSpec[0])
                {
                    // Changes match network cards by key alone and their operation is not checked,
                    // so an add or remove would act as an edit. A key outside the cards throws.
                    var index = change.Device.Key - FirstCardKey;
                    if (index < 0 || index >= vm.Cards.Count)
                        throw new InvalidOperationException("No device with key " + change.Device.Key + ".");
                    vm.Cards[index] = Copy(change.Device.Connectable);
                }
            }
        }

        /// <summary>Powering on starts the guest's boot; powering off clears what the guest reported.</summary>
        internal void SetPower(string vmMoref, VirtualMachinePowerState state)
        {
            lock (this)
            {
                var vm = Vm(vmMoref);
                vm.PowerState = state;
                vm.PoweredOnAt = state == VirtualMachinePowerState.poweredOn ? DateTime.UtcNow : (DateTime?) null;
            }
        }

        internal void Destroy(string vmMoref)
        {
            lock (this)
            {
                var vm = Vm(vmMoref);
                if (vm.PowerState == VirtualMachinePowerState.poweredOn)
                    throw new InvalidOperationException("The attempted operation cannot be performed in the current state (Powered on).");
                Vms.Remove(vm);
            }
        }

        /// <summary>Removes the snapshot, with its children or moving them up to its parent, unless
        /// a linked clone stands on what would go.</summary>
        internal void RemoveSnapshot(string moref, bool removeChildren)
        {
            lock (this)
            {
                var list = FindSnapshot(moref);
                var index = list.FindIndex(s => s.Moref == moref);
                var snapshot = list[index];
                var removed = removeChildren ? Tree(snapshot).Select(s => s.Moref).ToList() : new List<string> { moref };
                var clone = Vms.FirstOrDefault(v => removed.Contains(v.BaseSnapshot));
                if (clone != null)
                    throw new InvalidOperationException("The snapshot is in use by the linked clone " + clone.Name + ".");
                list.RemoveAt(index);
                if (!removeChildren)
                    list.InsertRange(index, snapshot.Children);
            }
        }
    }
}
