/*
 * Serializable data carriers for an island match snapshot: a match holds per-faction snapshots,
 * and each faction holds its member snapshots, all as public fields with no behaviour.
 * ServerCommandResult reports whether a server command ran, and its factories set the outcome
 * fields together.
 */
using System;
using Unity.Collections;
using IxdaNo;
using UnityEngine;

namespace Lanmera.Networking
{
    [Serializable]
    public sealed class NetworkMemberSnapshot
    {
        public string Name;
        public string Role;
        public float X;
        public float Y;
        public float Z;
        public NetworkTribeTask Task;
        public string Target;
        public string CarriedResource;
        public int CarriedAmount;
        public string WorkOrderEndReason;
        public float DestinationX;
        public float DestinationY;
        public float DestinationZ;
        /// <summary>
        /// Read by the replication adapter as the member's health while it is alive.
        /// </summary>
        public int Health;
        public bool Defeated;
    }

    [Serializable]
    public sealed class NetworkFactionSnapshot
    {
        public int FactionId;
        public string ColorKey;
        public SlotPresence Presence;
        public bool NpcControlled;
        public bool PrivateStateVisible;
        public float CampX;
        public float CampY;
        public float CampZ;
        public float FireX;
        public float FireY;
        public float FireZ;
        public float CampYaw;
        public float ChiefX;
        public float ChiefY;
        public float ChiefZ;
        public float ChiefYaw;
        /// <summary>
        /// The adapter sums these three camp amounts into the faction's owner-private state.
        /// </summary>
        public int BerriesAtCamp;
        public int WoodAtCamp;
        public int MeatAtCamp;
        public bool BriefingDelivered;
        public bool BerriesGathered;
        public bool WoodGathered;
        public bool DutScoutedRidge;
        public bool ProwlersSighted;
        public bool FireOrdered;
        public bool FireBuilding;
        public bool FireLit;
        public bool NightSurvived;
        public int ChiefHealth;
        public bool ChiefDown;
        public float FireBuildElapsed;
        public float WoodStorageX;
        public float WoodStorageY;
        public float WoodStorageZ;
        public float BerryStorageX;
        public float BerryStorageY;
        public float BerryStorageZ;
        public float MeatStorageX;
        public float MeatStorageY;
        public float MeatStorageZ;
        /// <summary>
        /// The adapter indexes this array by a catalog entity's Index and throws on a null or
        /// out-of-range entry.
        /// </summary>
        public NetworkMemberSnapshot[] Members;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string CurrentBeat = string.Empty;
    }

    [Serializable]
    public sealed class IslandMatchSnapshot
    {
        public string MatchEpoch;
        public string LayoutId;
        public int PlayerCount;
        /// <summary>
        /// CopyFrame returns this revision for the frame it built.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Used as the motion time for full-frame captures without a host.
        /// </summary>
        public float ElapsedSeconds;
        public float DayPhase;
        public bool IsDusk;
        public bool IsNight;
        public int BerriesRemaining;
        public int WoodRemaining;
        public int BoarsRemaining;
        public uint BoarAliveMask;
        public uint BoarCarcassMask;
        public int[] BerryStationAmounts;
        public int[] WoodStationAmounts;
        /// <summary>
        /// Expected to be indexed by faction id; the adapter rejects an entry whose FactionId
        /// differs from its position.
        /// </summary>
        public NetworkFactionSnapshot[] Factions;
    }

    [Serializable]
    public sealed class ServerCommandResult
    {
        public bool Executed;
        public string Report;

        // Set when Executed is false: the label of the rejection reason.
        public string FailureDetail;

        /// <summary>
        /// Success leaves FailureDetail null.
        /// </summary>
        public static ServerCommandResult Done(string report)
        {
            return new ServerCommandResult { Executed = true, Report = report };
        }

        /// <summary>
        /// Shorthand that rejects with the InvalidCommand reason.
        /// </summary>
        public static ServerCommandResult Reject(string report)
        {
            return Reject(report, CommandRejectionReason.InvalidCommand);
        }

        public static ServerCommandResult Reject(string report, CommandRejectionReason reason)
        {
            return new ServerCommandResult
            {
                Executed = false,
                Report = report,
                FailureDetail = CommandRejectionReasons.Label(reason)
            };
        }
    }
}
