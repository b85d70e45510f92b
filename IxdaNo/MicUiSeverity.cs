/*
 * Defines five severity levels, in order Checking, Idle, Ok, Warning, Blocking; Checking is zero.
 */
namespace IxdaNo
{
    public enum MicUiSeverity
    {
        Checking,
        Idle,
        Ok,
        Warning,
        Blocking
    }
}
