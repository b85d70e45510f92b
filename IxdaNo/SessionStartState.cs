/*
 * Declares the session start modes and bypass sources; Menu and None are the zero values.
 */
namespace IxdaNo
{
    public enum SessionStartMode
    {
        Menu,
        SinglePlayer,
        MultiplayerJoin,
        DedicatedServer
    }

    public enum SessionStartBypass
    {
        None,
        CommandLineFlag,
        EnvironmentVariable,
        EditorPreference,
        AutoJoin,
        DedicatedServer
    }
}
