/*
 * Guest tools state per machine; GetVm maps any vSphere status other than the three listed ones to
 * ToolsNotRunning.
 */
namespace QUAMEREL.DRCalculator.Core.DTO
{
    public enum VmToolsStatusDTO
    {
        ToolsNotInstalled,
        ToolsNotRunning,
        ToolsOk,
        ToolsOld
    }
}
