/*
 * Bit flags for chief input buttons; sprint and jump can be set together, giving value 3.
 */
using System;

namespace Lanmera.Networking
{
    [Flags]
    public enum ChiefInputFlags : byte
    {
        None = 0,
        Sprint = 1,
        Jump = 2,
    }
}
