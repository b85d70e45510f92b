/*
 * Lists the activities a report can name; Idle is the default zero value.
 */
namespace IxdaNo
{
    public enum ReportTask
    {
        Idle,
        Moving,
        Gathering,
        Hunting,
        Attacking,
        Scouting,
        Building,
        Following
    }
}
