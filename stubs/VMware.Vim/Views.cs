// Stand-in for VMware's vSphere client library (see README.md): views hold what the in-memory
// vCenter of Inventory.cs reported when they were fetched, and send their operations to it.
namespace VMware.Vim
{
    public abstract class ViewBase
    {
        internal VimClient Client { get; set; }

        public ManagedObjectReference MoRef { get; internal set; }
    }

    public abstract class EntityViewBase : ViewBase
    {
    }

    public class Datacenter : EntityViewBase
    {
    }

    public class VirtualMachineSnapshot : ViewBase
    {
        public void RemoveSnapshot(bool removeChildren, bool? consolidate = null)
        {
            Client.Server.RemoveSnapshot(MoRef.Value, removeChildren);
        }
    }

    public class VirtualMachine : EntityViewBase
    {
        public string Name { get; internal set; }
        public GuestInfo Guest { get; internal set; }
        public VirtualMachineSummary Summary { get; internal set; }
        public VirtualMachineRuntimeInfo Runtime { get; internal set; }
        public VirtualMachineSnapshotInfo Snapshot { get; internal set; }
        public VirtualMachineConfigInfo Config { get; internal set; }
        public ManagedObjectReference[] Datastore { get; internal set; }
        public ManagedObjectReference ResourcePool { get; internal set; }
        public ManagedObjectReference Parent { get; internal set; }

        public void UpdateViewData()
        {
            Client.Server.Fill(this);
        }

        /// <summary>
        /// Description, memory and quiesce are ignored here, while vSphere stores the description
        /// and uses the flags to save memory and quiesce the guest.
        /// </summary>
        public ManagedObjectReference CreateSnapshot(string name, string description, bool memory, bool quiesce)
        {
            return Client.Server.CreateSnapshot(MoRef.Value, name);
        }

        public ManagedObjectReference CloneVM(ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
        {
            return Client.Server.CloneVm(MoRef.Value, name, spec);
        }

        public void ReconfigVM(VirtualMachineConfigSpec spec)
        {
            Client.Server.ReconfigVm(MoRef.Value, spec);
        }

        /// <summary>
        /// The host argument is ignored, and the power change takes effect at once.
        /// </summary>
        public void PowerOnVM(ManagedObjectReference host)
        {
            Client.Server.SetPower(MoRef.Value, VirtualMachinePowerState.poweredOn);
        }

        public void PowerOffVM()
        {
            Client.Server.SetPower(MoRef.Value, VirtualMachinePowerState.poweredOff);
        }

        public void Destroy()
        {
            Client.Server.Destroy(MoRef.Value);
        }
    }
}
