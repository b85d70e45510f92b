/*
 * Advances the stage of a tribe job as a pure function of job kind, current stage, an arrival flag
 * and the elapsed dwell time, and computes where a scout should head. Start picks the opening
 * stage for a kind. The caller then feeds each returned stage back into Transition with fresh
 * movement and timer inputs. A gather job goes to the node, dwells, returns to camp and ends at
 * Deposit, while a scout job goes to its point and ends at Arrived. Transition advances only
 * Gather and Scout; Hunt and Attack keep the stage they are given, and None yields None.
 */
using System;

namespace IxdaNo
{
    public enum TribeJobKind
    {
        None,
        Gather,
        Scout,
        Hunt,
        Attack
    }

    public enum TribeJobStage
    {
        None,
        ToNode,
        HarvestDwell,
        ToCamp,
        Deposit,
        ToPoint,
        Arrived,
        Cancelled,
        ToPrey,
        ToEnemy,
        AcquireSource,
        CarcassRecovery,
        Hauling,
        Repeat,
        PendingStop
    }

    public static class TribeJobLogic
    {
        /// <summary>
        /// Time a gatherer must spend at the node before HarvestDwell moves on; the elapsed value
        /// comes from the caller.
        /// </summary>
        public const float HarvestDwellSeconds = 2f;
        /// <summary>
        /// Distance from camp to a cardinal scout target when no landmark is used.
        /// </summary>
        public const float ScoutDistance = 60f;

        public static TribeJobStage Start(TribeJobKind kind)
        {
            switch (kind)
            {
                case TribeJobKind.Gather: return TribeJobStage.ToNode;
                case TribeJobKind.Scout: return TribeJobStage.ToPoint;
                case TribeJobKind.Hunt: return TribeJobStage.ToPrey;
                case TribeJobKind.Attack: return TribeJobStage.ToEnemy;
                default: return TribeJobStage.None;
            }
        }

        /// <summary>
        /// Cancellation overrides every other input for any kind, None included.
        /// </summary>
        public static TribeJobStage Transition(TribeJobKind kind,
                                               TribeJobStage stage,
                                               bool arrived,
                                               float elapsedDwellSeconds,
                                               bool cancelled = false)
        {
            if (cancelled)
            {
                return TribeJobStage.Cancelled;
            }

            switch (kind)
            {
                case TribeJobKind.Gather:
                    return GatherTransition(stage, arrived, elapsedDwellSeconds);
                case TribeJobKind.Scout:
                    return ScoutTransition(stage, arrived);
                case TribeJobKind.Hunt:
                    return stage;
                case TribeJobKind.Attack:
                    return stage;
                default:
                    return TribeJobStage.None;
            }
        }

        /// <summary>
        /// A found landmark is returned unchanged. Otherwise the camp is offset by ScoutDistance
        /// along the named direction. Example: camp (10, 20) with "north" gives (10, 80), while a
        /// null or unknown direction returns the camp itself.
        /// </summary>
        public static PlanarPoint ResolveScoutTarget(string direction, PlanarPoint camp,
                                                     bool landmarkFound, PlanarPoint landmark)
        {
            if (landmarkFound)
            {
                return landmark;
            }
            PlanarPoint cardinal = Cardinal(direction);
            return new PlanarPoint(camp.X + (cardinal.X * ScoutDistance),
                                   camp.Z + (cardinal.Z * ScoutDistance));
        }

        /// <summary>
        /// Deposit and stages outside the gather loop are returned unchanged, so once a job reaches
        /// Deposit it stays there.
        /// </summary>
        static TribeJobStage GatherTransition(TribeJobStage stage, bool arrived, float elapsedDwellSeconds)
        {
            switch (stage)
            {
                case TribeJobStage.ToNode:
                    return arrived ? TribeJobStage.HarvestDwell : stage;
                case TribeJobStage.HarvestDwell:
                    // Arrival is ignored during the dwell; only elapsed time moves it on, and
                    // exactly 2 seconds counts as done.
                    return elapsedDwellSeconds >= HarvestDwellSeconds ?
                        TribeJobStage.ToCamp :
                        stage;
                case TribeJobStage.ToCamp:
                    return arrived ? TribeJobStage.Deposit : stage;
                default:
                    return stage;
            }
        }

        static TribeJobStage ScoutTransition(TribeJobStage stage, bool arrived)
        {
            return stage == TribeJobStage.ToPoint && arrived ? TribeJobStage.Arrived : stage;
        }

        static PlanarPoint Cardinal(string direction)
        {
            // ToLowerInvariant makes the match case-insensitive, and a null direction falls to the
            // zero vector.
            switch (direction?.ToLowerInvariant())
            {
                case "north": return new PlanarPoint(0f, 1f);
                case "south": return new PlanarPoint(0f, -1f);
                case "east": return new PlanarPoint(1f, 0f);
                case "west": return new PlanarPoint(-1f, 0f);
                default: return new PlanarPoint(0f, 0f);
            }
        }
    }
}
