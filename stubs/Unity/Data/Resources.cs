// Stand-in for the Unity engine: Resources. The project has no Resources folder (its assets are not part of this code), so every load finds nothing.
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
    }
}
