/*
 * Names the two source labels that telemetry events can carry.
 */
namespace Lanmera.Telemetry
{
    public static class TelemetrySources
    {
        public const string Client = "client";
        public const string Server = "server";
    }
}
