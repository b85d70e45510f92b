/*
 * Declares camp resource kinds and the reasons a work order can end, and maps each end reason to a
 * lowercase snake_case label. None, and any value outside the enum, maps to an empty string.
 */
namespace IxdaNo
{
    public enum CampResourceKind
    {
        Berries,
        Wood,
        Meat
    }

    public enum WorkOrderEndReason
    {
        None,
        Stopped,
        Replaced,
        SourceExhausted,
        StorageFull,
        NavigationFailed
    }

    public static class WorkOrderEndReasons
    {
        public static string Label(WorkOrderEndReason reason)
        {
            switch (reason)
            {
                case WorkOrderEndReason.Stopped: return "stopped";
                case WorkOrderEndReason.Replaced: return "replaced";
                case WorkOrderEndReason.SourceExhausted: return "source_exhausted";
                case WorkOrderEndReason.StorageFull: return "storage_full";
                case WorkOrderEndReason.NavigationFailed: return "navigation_failed";
                default: return string.Empty;
            }
        }
    }
}
