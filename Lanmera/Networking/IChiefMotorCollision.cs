/*
 * Moves a chief body from a position by a displacement against collision and returns the resulting
 * move.
 */
using UnityEngine;

namespace Lanmera.Networking
{
    public interface IChiefMotorCollision
    {
        ChiefCollisionMove Move(Vector3 position, Vector3 displacement);
    }
}
