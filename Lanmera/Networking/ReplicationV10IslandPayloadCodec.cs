/*
 * Converts island match state to and from UTF-8 JSON payloads with Unity's JsonUtility. Each
 * entity's state is split into a public payload and an owner-private payload, and the world,
 * faction and member state each have their own encoders. The public encoders strip or blank the
 * fields that the private ones carry. Every encoder goes through Encode, which throws past 900
 * bytes. Decode instead returns null for anything oversized, empty or unreadable.
 */
using System;
using System.Text;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Owner-private part of a faction: the progress flags and current beat that the public faction
    /// payload leaves out. JsonUtility writes these public fields under their own names, so
    /// renaming one changes the wire format.
    /// </summary>
    [Serializable]
    internal sealed class ReplicationV10FactionPrivatePayload
    {
        public bool BriefingDelivered;
        public bool BerriesGathered;
        public bool WoodGathered;
        public bool DutScoutedRidge;
        public bool ProwlersSighted;
        public bool FireOrdered;
        public bool NightSurvived;
        public string CurrentBeat;
    }

    /// <summary>
    /// Owner-private part of a member: its target, end reason and real destination.
    /// EncodeMemberPublic blanks these or replaces them with the current position.
    /// </summary>
    [Serializable]
    internal sealed class ReplicationV10MemberPrivatePayload
    {
        public string Target;
        public string WorkOrderEndReason;
        public float DestinationX;
        public float DestinationY;
        public float DestinationZ;
    }

    /// <summary>
    /// Public part of a faction, using one- and two-letter JSON keys so the encoded JSON is shorter
    /// than it would be with NetworkFactionSnapshot's own field names. These keys are the wire
    /// format. From and ToSnapshot must stay in step whenever a field is added.
    /// </summary>
    [Serializable]
    internal sealed class ReplicationV10FactionPublicPayload
    {
        public int i;
        public string c;
        public SlotPresence p;
        public bool n;
        public float cx;
        public float cy;
        public float cz;
        public float fx;
        public float fy;
        public float fz;
        public float ca;
        public float hx;
        public float hy;
        public float hz;
        public float ha;
        public int b;
        public int w;
        public int m;
        public bool fb;
        public bool fl;
        public int hh;
        public bool hd;
        public float fe;
        public float wx;
        public float wy;
        public float wz;
        public float bx;
        public float by;
        public float bz;
        public float mx;
        public float my;
        public float mz;

        /// <summary>
        /// Copies only public faction fields. The progress flags and CurrentBeat stay out and
        /// travel in the private payload instead.
        /// </summary>
        public static ReplicationV10FactionPublicPayload From(NetworkFactionSnapshot source)
            => new ReplicationV10FactionPublicPayload
            {
                i = source.FactionId,
                c = source.ColorKey,
                p = source.Presence,
                n = source.NpcControlled,
                cx = source.CampX,
                cy = source.CampY,
                cz = source.CampZ,
                fx = source.FireX,
                fy = source.FireY,
                fz = source.FireZ,
                ca = source.CampYaw,
                hx = source.ChiefX,
                hy = source.ChiefY,
                hz = source.ChiefZ,
                ha = source.ChiefYaw,
                b = source.BerriesAtCamp,
                w = source.WoodAtCamp,
                m = source.MeatAtCamp,
                fb = source.FireBuilding,
                fl = source.FireLit,
                hh = source.ChiefHealth,
                hd = source.ChiefDown,
                fe = source.FireBuildElapsed,
                wx = source.WoodStorageX,
                wy = source.WoodStorageY,
                wz = source.WoodStorageZ,
                bx = source.BerryStorageX,
                by = source.BerryStorageY,
                bz = source.BerryStorageZ,
                mx = source.MeatStorageX,
                my = source.MeatStorageY,
                mz = source.MeatStorageZ
            };

        /// <summary>
        /// Rebuilds a snapshot with PrivateStateVisible false and CurrentBeat empty, and leaves
        /// Members unset. The projection's ApplyFactionPrivate overwrites these fields when a
        /// readable private payload is present.
        /// </summary>
        public NetworkFactionSnapshot ToSnapshot()
            => new NetworkFactionSnapshot
            {
                FactionId = i,
                ColorKey = c,
                Presence = p,
                NpcControlled = n,
                PrivateStateVisible = false,
                CampX = cx,
                CampY = cy,
                CampZ = cz,
                FireX = fx,
                FireY = fy,
                FireZ = fz,
                CampYaw = ca,
                ChiefX = hx,
                ChiefY = hy,
                ChiefZ = hz,
                ChiefYaw = ha,
                BerriesAtCamp = b,
                WoodAtCamp = w,
                MeatAtCamp = m,
                FireBuilding = fb,
                FireLit = fl,
                ChiefHealth = hh,
                ChiefDown = hd,
                CurrentBeat = string.Empty,
                FireBuildElapsed = fe,
                WoodStorageX = wx,
                WoodStorageY = wy,
                WoodStorageZ = wz,
                BerryStorageX = bx,
                BerryStorageY = by,
                BerryStorageZ = bz,
                MeatStorageX = mx,
                MeatStorageY = my,
                MeatStorageZ = mz
            };
    }

    public static class ReplicationV10IslandPayloadCodec
    {
        /// <summary>
        /// Byte bound shared by both directions: Encode throws above it and Decode returns null
        /// above it. Exactly 900 bytes passes; 901 fails on both sides.
        /// </summary>
        private const int MaximumPayloadBytes = 900;

        /// <summary>
        /// Serializes a copy of the match header with Factions set to null, so faction data never
        /// enters the world payload. Factions and members travel as their own entities, and the
        /// projection reattaches them.
        /// </summary>
        public static byte[] EncodeWorld(IslandMatchSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            return Encode(new IslandMatchSnapshot
            {
                MatchEpoch = snapshot.MatchEpoch,
                LayoutId = snapshot.LayoutId,
                PlayerCount = snapshot.PlayerCount,
                Revision = snapshot.Revision,
                ElapsedSeconds = snapshot.ElapsedSeconds,
                DayPhase = snapshot.DayPhase,
                IsDusk = snapshot.IsDusk,
                IsNight = snapshot.IsNight,
                BerriesRemaining = snapshot.BerriesRemaining,
                WoodRemaining = snapshot.WoodRemaining,
                BoarsRemaining = snapshot.BoarsRemaining,
                BoarAliveMask = snapshot.BoarAliveMask,
                BoarCarcassMask = snapshot.BoarCarcassMask,
                BerryStationAmounts = snapshot.BerryStationAmounts,
                WoodStationAmounts = snapshot.WoodStationAmounts,
                Factions = null
            }, "world");
        }

        /// <summary>
        /// Goes through the short-key public type so that Decode&lt;NetworkFactionSnapshot&gt; can
        /// read it back.
        /// </summary>
        public static byte[] EncodeFactionPublic(NetworkFactionSnapshot source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            return Encode(ReplicationV10FactionPublicPayload.From(source), "faction-public");
        }

        public static byte[] EncodeFactionPrivate(NetworkFactionSnapshot source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // A null CurrentBeat is replaced by an empty string before serializing.
            return Encode(new ReplicationV10FactionPrivatePayload
            {
                BriefingDelivered = source.BriefingDelivered,
                BerriesGathered = source.BerriesGathered,
                WoodGathered = source.WoodGathered,
                DutScoutedRidge = source.DutScoutedRidge,
                ProwlersSighted = source.ProwlersSighted,
                FireOrdered = source.FireOrdered,
                NightSurvived = source.NightSurvived,
                CurrentBeat = source.CurrentBeat ?? string.Empty
            }, "faction-private");
        }

        public static byte[] EncodeMemberPublic(NetworkMemberSnapshot source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // Serializes a fresh copy with Target and WorkOrderEndReason blanked and the
            // destination set to the current position. The public payload therefore shows where a
            // member is but not where it is heading; EncodeMemberPrivate carries the real values.
            return Encode(new NetworkMemberSnapshot
            {
                Name = source.Name,
                Role = source.Role,
                X = source.X,
                Y = source.Y,
                Z = source.Z,
                Task = source.Task,
                Target = string.Empty,
                CarriedResource = source.CarriedResource,
                CarriedAmount = source.CarriedAmount,
                WorkOrderEndReason = string.Empty,
                DestinationX = source.X,
                DestinationY = source.Y,
                DestinationZ = source.Z,
                Health = source.Health,
                Defeated = source.Defeated
            }, "member-public");
        }

        public static byte[] EncodeMemberPrivate(NetworkMemberSnapshot source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // Null strings become empty, matching how ApplyMemberPrivate treats them on the way
            // back.
            return Encode(new ReplicationV10MemberPrivatePayload
            {
                Target = source.Target ?? string.Empty,
                WorkOrderEndReason = source.WorkOrderEndReason ?? string.Empty,
                DestinationX = source.DestinationX,
                DestinationY = source.DestinationY,
                DestinationZ = source.DestinationZ
            }, "member-private");
        }

        /// <summary>
        /// Returns null instead of throwing for null, empty or over-bound input, and for any
        /// exception while parsing. Callers treat null as meaning the payload is absent or
        /// unreadable; for example, a 901-byte array returns null without being parsed.
        /// </summary>
        public static T Decode<T>(byte[] payload) where T : class
        {
            if (payload == null || payload.Length == 0 || payload.Length > MaximumPayloadBytes)
                return null;
            try
            {
                // Faction snapshots are encoded through the short-key type, so they are parsed as
                // that type and then converted. Every other T is parsed directly as itself.
                if (typeof(T) == typeof(NetworkFactionSnapshot))
                    return JsonUtility.FromJson<ReplicationV10FactionPublicPayload>(Encoding.UTF8.GetString(payload))
                        ?.ToSnapshot() as T;
                return JsonUtility.FromJson<T>(Encoding.UTF8.GetString(payload));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Encode<T>(T value, string label)
        {
            // The bound counts UTF-8 bytes, not characters, so any non-ASCII text in names or
            // beats takes more than one byte per character.
            var bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(value));
            // Oversized state fails here rather than being truncated, since the receiver's Decode
            // would reject it anyway.
            if (bytes.Length > MaximumPayloadBytes)
                throw new InvalidOperationException("The v10 " + label + " state payload exceeds the per-entity bound.");
            return bytes;
        }
    }
}
