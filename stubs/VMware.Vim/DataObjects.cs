// Stand-in for VMware's vSphere client library (see README.md): the data objects and enums that
// the project reads and fills, with only the members it uses.
namespace VMware.Vim
{
    public enum CommunicationProtocol
    {
        Https
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOk,
        toolsOld
    }

    public enum VirtualMachineRelocateDiskMoveOptions
    {
        /// <summary>
        /// Only one of the vSphere disk move options is defined here; the API also has others, such
        /// as moveAllDiskBackingsAndAllowSharing.
        /// </summary>
        createNewChildDiskBacking
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        /// <summary>
        /// Has edit only, while vSphere also defines add and remove.
        /// </summary>
        edit
    }

    public class ManagedObjectReference
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class UserSession
    {
    }

    public class AboutInfo
    {
        public string LicenseProductName { get; set; }
    }

    public class ServiceContent
    {
        public AboutInfo About { get; set; }
    }

    public class GuestInfo
    {
        public string GuestFullName { get; set; }
        public string HostName { get; set; }
        public VirtualMachineToolsStatus? ToolsStatus { get; set; }
        /// <summary>One entry per network card while the guest reports its network.</summary>
        public GuestNicInfo[] Net { get; set; }
    }

    /// <summary>
    /// Has no members here, while the vSphere object describes each card, for example its MAC and
    /// IP addresses.
    /// </summary>
    public class GuestNicInfo
    {
    }

    public class VirtualMachineGuestSummary
    {
        public VirtualMachineToolsStatus? ToolsStatus { get; set; }
    }

    public class VirtualMachineRuntimeInfo
    {
        public VirtualMachinePowerState PowerState { get; set; }
        public ManagedObjectReference Host { get; set; }
    }

    public class VirtualMachineSummary
    {
        public VirtualMachineGuestSummary Guest { get; set; }
        public VirtualMachineRuntimeInfo Runtime { get; set; }
    }

    public class VirtualDeviceConnectInfo
    {
        public bool Connected { get; set; }
        public bool StartConnected { get; set; }
    }

    public class VirtualDevice
    {
        public int Key { get; set; }
        public VirtualDeviceConnectInfo Connectable { get; set; }
    }

    public class VirtualEthernetCard : VirtualDevice
    {
    }

    public class VirtualHardware
    {
        public VirtualDevice[] Device { get; set; }
    }

    public class VirtualMachineConfigInfo
    {
        public VirtualHardware Hardware { get; set; }
    }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference Snapshot { get; set; }
        public string Name { get; set; }
        public VirtualMachineSnapshotTree[] ChildSnapshotList { get; set; }
    }

    public class VirtualMachineSnapshotInfo
    {
        public VirtualMachineSnapshotTree[] RootSnapshotList { get; set; }
    }

    public class VirtualMachineRelocateSpec
    {
        public ManagedObjectReference Datastore { get; set; }
        public ManagedObjectReference Pool { get; set; }
        public ManagedObjectReference Host { get; set; }
        public string DiskMoveType { get; set; }
    }

    public class VirtualMachineCloneSpec
    {
        public VirtualMachineRelocateSpec Location { get; set; }
        public ManagedObjectReference Snapshot { get; set; }
    }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDevice Device { get; set; }
        public VirtualDeviceConfigSpecOperation Operation { get; set; }
    }

    public class VirtualMachineConfigSpec
    {
        public VirtualDeviceConfigSpec[] DeviceChange { get; set; }
    }
}
