namespace IxdaNo
{
    public static class HuntLogic
    {
        public const float RepathDistance = 3f;
        public const float StrikeRange = 2.4f;
        public const float StandoffDistance = 1.2f;
        /// <summary>
        /// Contact happens at 1.8 units, inside StrikeRange, so the approach point at 1.2 always
        /// ends in a strike.
        /// </summary>
        public const float StrikeDistance = StandoffDistance + 0.6f;

        /// <summary>
        /// Pure one-tick decision for the autonomous hunter. StrikeRange remains the historical
        /// attack invariant; StrikeDistance is the tighter physical contact trigger.
        /// </summary>
        public static HuntDecision Decide(
            PlanarPoint member,
            PlanarPoint boar,
            PlanarPoint lastIssuedDestination,
            bool arrivedAtDestination)
        {
            if (member.DistanceTo(boar) <= StrikeDistance) return HuntDecision.Strike;
            // Keep approaching only while the boar stays within 3 units of the issued target;
            // arrival or drift forces a new path.
            if (!arrivedAtDestination && boar.DistanceTo(lastIssuedDestination) <= RepathDistance)
                return HuntDecision.Approach;
            return HuntDecision.Repath;
        }

        /// <summary>
        /// Nearest point to <paramref name="member"/> that is at most StandoffDistance from
        /// <paramref name="boar"/>. Equality at the threshold and the whole interior mean no move;
        /// coincident positions return the current point to avoid an undefined approach axis.
        /// </summary>
        public static PlanarPoint ApproachPoint(PlanarPoint member, PlanarPoint boar)
        {
            var distance = member.DistanceTo(boar);
            if (distance <= StandoffDistance) return member;

            // Moving along the line by this fraction stops exactly 1.2 from the boar; e.g. 5 units
            // away gives scale 0.76.
            var scale = (distance - StandoffDistance) / distance;
            return new PlanarPoint(
                member.X + ((boar.X - member.X) * scale),
                member.Z + ((boar.Z - member.Z) * scale));
        }
    }
}
