/*
 * Bit flags for what a replication client update produced; installing a baseline and completing a
 * motion batch together give 9.
 */
using System;

namespace Lanmera.Networking
{
    [Flags]
    public enum ReplicationV10ClientUpdate
    {
        None = 0,
        BaselineInstalled = 1,
        ReliableStateAdvanced = 2,
        MotionBatchCompleted = 8,
    }
}
