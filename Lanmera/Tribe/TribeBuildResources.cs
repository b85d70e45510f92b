using UnityEngine;

namespace Lanmera.Tribe
{
    // what the tribe gathers. two things right now: berries, wood
    public enum ResourceKind { Berries, Wood }

    // what a member is doing at a given moment
    public enum TribeTask { Idle, Moving, Gathering, Hunting, Scouting, Building, Following }
}
