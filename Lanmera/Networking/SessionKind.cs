/*
 * Session modes: two-, three- or four-player friends games, or solo.
 */
namespace Lanmera.Networking
{
    public enum SessionKind
    {
        Friends2P = 0,
        Friends3P = 1,
        Solo = 2,
        Friends4P = 3,
    }
}
