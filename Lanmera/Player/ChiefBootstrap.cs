using UnityEngine;
using Lanmera.Networking;
using Lanmera.Tribe;

namespace Lanmera.Player
{
    /// <summary>
    /// Playable first-person start, built at runtime the same way
    /// <see cref="TribeBootstrap"/> builds the caveman rig.
    /// <para>
    /// There is deliberately no scene YAML to author: "where is the spawn point" is a gameplay fact
    /// that belongs in one place (<see cref="SpawnPosition"/>), not smeared across a serialized
    /// template.
    /// </para>
    /// </summary>
    internal static class ChiefBootstrap
    {
        /// <summary>
        /// Also the fall-through respawn point used by ChiefController.
        /// </summary>
        internal static readonly Vector3 SpawnPosition = new Vector3(-62f, 4f, -62f);

        /// <summary>
        /// Runs once, after the first scene has loaded at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Build()
        {
            // Dedicated server has no local player. The Chief rig reads the Mouse singleton and
            // spawns a visual body + first-person camera that the server has no use for.
            if (MultiplayerBootstrap.IsServerProcess)
            {
                Debug.Log("[chief] dedicated server process; local chief rig suppressed.");
                return;
            }

            // The probe is a bounded evidence capture that must exit on its probe clock, not play
            // as a client to a dead server.
            if (MultiplayerBootstrap.IsPresentationOnlyScene)
            {
                Debug.Log("[chief] presentation-only scene (probe/gym); local chief rig suppressed.");
                return;
            }

            var camera = Camera.main;
            if (camera == null)
            {
                Debug.LogWarning("[chief] no Main Camera; first-person rig not built.");
                return;
            }

            var chief = new GameObject("Chief");
            chief.transform.SetPositionAndRotation(SpawnPosition, Quaternion.identity);

            // One collider only: ChiefVisual puts no collider on the visual. Two capsules around the
            // same body is exactly the double-silhouette problem.
            var controller = chief.AddComponent<CharacterController>();
            CharacterControllerChiefCollision.Configure(controller);

            var head = new GameObject("HeadPivot").transform;
            head.SetParent(chief.transform, false);
            // Eye height above the capsule root.
            head.localPosition = new Vector3(0f, 1.62f, 0f);

            // Added after the CharacterController because AddComponent runs Awake at once, and
            // ChiefController's Awake caches that controller.
            var movement = chief.AddComponent<ChiefController>();
            movement.HeadPivot = head;

            // Fields are filled after Awake has run. Start, which parents the camera, runs later
            // and sees them.
            var cameraModes = chief.AddComponent<CameraModeController>();
            cameraModes.HeadPivot = head;
            cameraModes.CameraTransform = camera.transform;
            cameraModes.Movement = movement;

            chief.AddComponent<ChiefVisual>();

            var melee = chief.AddComponent<ChiefMelee>();
            melee.HeadPivot = head;

            // Every scene TextMesh without a billboard label gets one.
            foreach (var textMesh in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                // Only TextMeshes that exist now are covered; one spawned later gets no label from
                // here.
                if (textMesh.GetComponent<BillboardLabel>() == null)
                    textMesh.gameObject.AddComponent<BillboardLabel>();
            }

            Debug.Log($"[chief] first-person rig built at {SpawnPosition}");
        }
    }
}
