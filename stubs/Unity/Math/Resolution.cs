// Stand-in for the Unity engine: a screen resolution (width and height in pixels).
namespace UnityEngine;

public struct Resolution
{
    public int width { get; set; }
    public int height { get; set; }
}
