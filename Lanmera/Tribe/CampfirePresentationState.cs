/*
 * Three-state enum naming campfire presentation stages: Unlit, Building, Lit.
 */
namespace Lanmera.Tribe
{
    public enum CampfirePresentationState
    {
        Unlit,
        Building,
        Lit
    }
}
