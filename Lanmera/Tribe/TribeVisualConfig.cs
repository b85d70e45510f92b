using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Tribe
{
    /// <summary>
    /// Viewer-side configuration mapping gameplay member types to visual
    /// prefabs, looked up by member name ignoring case.
    /// </summary>
    public sealed class TribeVisualConfig : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            public string MemberName;     // e.g. "Juvenile", "Warrior", "Crafter"
            public GameObject Prefab;
            public bool Club;             // whether the member carries a club
        }

        public List<Entry> Entries = new List<Entry>();

        public bool TryGet(string memberName, out Entry entry)
        {
            // This is a linear scan; on duplicate names, the first entry wins. A null name only
            // matches a null argument.
            foreach (var e in Entries)
            {
                if (string.Equals(e.MemberName, memberName, StringComparison.OrdinalIgnoreCase))
                {
                    entry = e;
                    return true;
                }
            }
            entry = default;
            return false;
        }
    }
}
