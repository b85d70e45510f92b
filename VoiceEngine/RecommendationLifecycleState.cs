/*
 * Names the stages a recommendation can be in, starting from None.
 */
namespace VoiceEngine
{
    public enum RecommendationLifecycleState
    {
        None,
        Proposed,
        Consumed,
        Superseded,
        Replaced,
        Expired,
        Invalidated
    }
}
