// Stand-in for the Unity engine: Camera (draws nothing; Camera.main finds the scene's "Main Camera").
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled Camera on an active GameObject named "Main Camera" (the main camera of the default scene).
        public static Camera main
        {
            get
            {
                foreach (var go in StandInHost.AllGameObjects())
                {
                    if (go.name != "Main Camera" || !go.activeInHierarchy) continue;
                    foreach (var c in go.m_Components)
                        if (c is Camera camera && camera.isActiveAndEnabled) return camera;
                }
                return null;
            }
        }
    }
}
