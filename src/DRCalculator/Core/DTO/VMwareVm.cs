/*
 * A plain data holder for one virtual machine's attributes, with no behaviour of its own. Every
 * property is a public auto-property, so callers can fill or change any of them in any order
 * without validation.
 */
namespace QUAMEREL.DRCalculator.Core.DTO
{
    using VMware.Vim;

    public class VMwareVm
    {
        /// <summary>
        /// The empty constructor leaves reference properties null, numeric ones zero and the flags
        /// false, so Unavailable and Checked start false until set.
        /// </summary>
        public VMwareVm()
        {
        }

        #region props
        public string Moref { get; set; }

        public string Name { get; set; }

        public string GuestFullName { get; set; }
        /// <summary>
        /// size KBytes
        /// </summary>
        public long Size { get; set; }

        public string GuestOS { get; set; }

        public string DatastoreMoref { get; set; }

        public string DatastoreName { get; set; }

        public string VnxPath { get; set; }
        public string Uuid { get; set; }

        /// <summary>
        /// Vm отсутствует на vCenter
        /// </summary>
        public bool Unavailable { get; set; }

        public string ParentJobName { get; set; }

        public string InstanceUuid { get; set; }

        public bool Checked { get; set; }

        public short BootOrder { get; set; }

        public VmToolsStatusDTO VmTools { get; set; }

        public string RunMessage { get; set; }
        /// <summary>
        /// RunStatus and RunMessage are independent properties; setting one does not change the
        /// other.
        /// </summary>
        public RunStatus RunStatus { get; set; }

        /// <summary>
        /// Время верификации(в секундах)
        /// </summary>
        public long VerificationTime { get; set; }

        public int SnapshotNum { get; set; }

        //Снепшот какой машины взять для теста(используется в SSRP сценарии)
        public VirtualMachineSnapshotInfo Snapshot { get; set; }
        public string SnapMoref { get; set; } 
        #endregion
    }
}
