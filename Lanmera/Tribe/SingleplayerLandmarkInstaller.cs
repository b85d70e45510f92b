/*
 * Finds or creates the Landmark that marks the rival camp, searching near the prowlers. For each
 * prowler it looks for a descendant named Rival Camp under the prowler's parent, then under each
 * patrol point's parent, and stops at the first match. If none matches anywhere, the first
 * non-null patrol point seen becomes the anchor. Attach reuses or adds the Landmark component and
 * stamps the fixed id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Tribe;

public static class SingleplayerLandmarkInstaller
{
    public const string RivalCampId = "rival-camp";
    public const string RivalCampObjectName = "Rival Camp";

    public static Landmark EnsureRivalCamp()
    {
        return EnsureRivalCamp(Object.FindObjectsByType<ProwlerPatrol>(FindObjectsSortMode.None));
    }

    public static Landmark EnsureRivalCamp(IEnumerable<ProwlerPatrol> prowlers)
    {
        if (prowlers == null) return null;
        Transform firstPointAnchor = null;
        foreach (ProwlerPatrol prowler in prowlers)
        {
            if (prowler == null) continue;
            Transform candidate = FindNamedAnchor(prowler.transform.parent);
            if (candidate != null) return Attach(candidate);
            foreach (Transform point in prowler.PatrolPoints ?? System.Array.Empty<Transform>())
            {
                if (point == null) continue;
                firstPointAnchor ??= point;
                candidate = FindNamedAnchor(point.parent);
                if (candidate != null) return Attach(candidate);
            }
        }
        return firstPointAnchor == null ? null : Attach(firstPointAnchor);
    }

    private static Transform FindNamedAnchor(Transform root)
    {
        if (root == null) return null;
        // The true argument includes inactive objects, and the root itself is searched, so a
        // disabled camp object still matches.
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.name == RivalCampObjectName) return transform;
        return null;
    }

    private static Landmark Attach(Transform anchor)
    {
        var landmark = anchor.GetComponent<Landmark>();
        if (landmark == null) landmark = anchor.gameObject.AddComponent<Landmark>();
        landmark.Id = RivalCampId;
        return landmark;
    }
}
