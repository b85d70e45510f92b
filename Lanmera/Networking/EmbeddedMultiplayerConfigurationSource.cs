/*
 * Where embedded multiplayer configuration is read from: Unity's StreamingAssets folder, or
 * nowhere.
 */
namespace Lanmera.Networking
{
    public enum EmbeddedMultiplayerConfigurationSource
    {
        StreamingAssets = 0,
        None = 1,
    }
}
