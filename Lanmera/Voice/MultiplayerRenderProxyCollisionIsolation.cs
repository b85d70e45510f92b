using UnityEngine;

namespace Lanmera.Voice
{
    /// <summary>
    /// Keeps a render proxy's art out of physics. Colliders that its visuals bring in under it
    /// (prefab instances, rig parts, markers) are switched off, so neither the authority's motors
    /// in a local session nor the local chief sweep against a presentation body. The collider on
    /// the proxy itself is the bridge's to configure and is left as it is.
    /// </summary>
    public sealed class MultiplayerRenderProxyCollisionIsolation : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Visuals swap their prefab instances at any time, so the children are checked every
            // frame.
            foreach (var collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider.enabled && collider.gameObject != gameObject)
                    collider.enabled = false;
            }
        }
    }
}
