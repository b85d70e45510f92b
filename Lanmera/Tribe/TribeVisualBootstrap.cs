using UnityEngine;

namespace Lanmera.Tribe
{
    // runs after the scene loads, finds every tribe member and hands it its model
    internal static class TribeVisualBootstrap
    {
        /// <summary>
        /// default load type runs once after the first scene has loaded, so members spawned later
        /// get no model
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Attach()
        {
            var config = Resources.Load<TribeVisualConfig>("TribeVisualConfig");
            if (config == null) return;   // no config asset, nothing to attach

            // inactive members are excluded by this overload
            foreach (var member in Object.FindObjectsByType<TribeMember>(FindObjectsSortMode.None))
            {
                // skipping keeps a member from getting a second model
                if (member.GetComponent<CavemanVisual>() != null) continue;   // someone else got there first
                // members whose name has no config entry stay without a model
                if (!config.TryGet(member.MemberName, out var e)) continue;
                if (e.Prefab == null) continue;   // entry has no model

                var v = member.gameObject.AddComponent<CavemanVisual>();
                v.SourcePrefab = e.Prefab;
                v.Club = e.Club;
            }
        }
    }
}
