/*
 * Holds a finite stock; Harvest removes and returns min(max(request, 0), Amount).
 */
using UnityEngine;

namespace Lanmera.Tribe;

public sealed class ResourceNode : MonoBehaviour
{
    public ResourceKind Kind;
    public int Amount = 20;
    public int Harvest(int requested) { int taken = Mathf.Min(Mathf.Max(0, requested), Amount); Amount -= taken; return taken; }
}
