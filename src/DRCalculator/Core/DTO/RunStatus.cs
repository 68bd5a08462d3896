/*
 * Progress state of one machine's check: NONE before a run, RUNNING while it runs, then ERROR or
 * OK.
 */
namespace QUAMEREL.DRCalculator.Core.DTO
{
    public enum RunStatus
    {
        NONE,
        RUNNING,
        ERROR,
        OK
    }
}
