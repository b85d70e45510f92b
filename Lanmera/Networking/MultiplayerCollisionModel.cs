/*
 * Holds the collider sizes and blocking rules for boars, combat members and resource stations, and
 * writes those sizes onto Unity colliders. The predicate methods return fixed answers: dynamic
 * actors and boars never block locomotion, stations always do, and combat activity simply follows
 * the defeated or alive flag passed in. Each Configure method throws ArgumentNullException on a
 * null collider before changing it.
 */
using System;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>Collision footprints for dynamic multiplayer actors.</summary>
    public static class MultiplayerCollisionModel
    {
        public const float BoarRadius = 0.5f;
        public const float BoarHeight = 1.4f;
        public const float BoarCenterY = 0.7f;
        public const float ResourceStationWidth = 1.4f;
        public const float ResourceStationHeight = 1.2f;
        public const float ResourceStationDepth = 1.4f;
        public const float ResourceStationCenterY = 0.6f;

        // Dynamic actors must not snag the chief's swept CharacterController.
        public static bool DynamicActorBlocksLocomotion() => false;

        public static bool DynamicBoarBlocksLocomotion() => false;

        public static bool CombatMemberActive(bool defeated) => !defeated;

        public static bool CombatBoarActive(bool alive) => alive;

        public static bool ResourceStationBlocksLocomotion() => true;

        public static void ConfigureActor(CapsuleCollider capsule)
        {
            // The null check runs inside the argument, so ConfigureBlocker is never reached with a
            // null capsule.
            CharacterControllerChiefCollision.ConfigureBlocker(
                capsule ?? throw new ArgumentNullException(nameof(capsule)));
        }

        public static void ConfigureBoar(CapsuleCollider capsule)
        {
            if (capsule == null) throw new ArgumentNullException(nameof(capsule));
            capsule.radius = BoarRadius;
            capsule.height = BoarHeight;
            // A center at half the height puts the capsule's base on the pivot, so it spans y 0 to
            // 1.4.
            capsule.center = new Vector3(0f, BoarCenterY, 0f);
            // Direction 1 is Unity's Y axis, so the capsule stands upright.
            capsule.direction = 1;
            capsule.isTrigger = false;
        }

        public static void ConfigureResourceStation(BoxCollider box)
        {
            if (box == null) throw new ArgumentNullException(nameof(box));
            // A center of 0.6 with a height of 1.2 makes the box run from y 0 to 1.2, resting on
            // the pivot.
            box.center = new Vector3(0f, ResourceStationCenterY, 0f);
            box.size = new Vector3(
                ResourceStationWidth,
                ResourceStationHeight,
                ResourceStationDepth);
            box.isTrigger = false;
        }
    }
}
