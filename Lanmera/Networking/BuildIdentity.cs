/*
 * Returns Unity's Application.version, or "development" when that value is null, empty or
 * whitespace.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public static class BuildIdentity
    {
        public static string CurrentBuildVersion
        {
            get
            {
                var version = Application.version;
                return !string.IsNullOrWhiteSpace(version) ? version : "development";
            }
        }
    }
}
