/*
 * Declares the decision values for following a companion and for hunting.
 */
namespace IxdaNo
{
    public enum FollowDecision
    {
        RepathTo,
        Halt,
        Continue
    }

    public enum HuntDecision
    {
        Approach,
        Repath,
        Strike
    }
}
