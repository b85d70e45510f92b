/*
 * Four visual tiers, declared in order from Full to Empty.
 */
namespace Lanmera.Tribe
{
    public enum ResourceVisualTier
    {
        Full,
        Diminished,
        Sparse,
        Empty
    }
}
