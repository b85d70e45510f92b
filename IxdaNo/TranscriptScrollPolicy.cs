/*
 * Computes where a scrolling transcript should sit after its content height changes. Offsets range
 * from zero to content height minus viewport height, and that maximum is treated as the tail. A
 * view at or near the tail follows the new tail, while a view scrolled away keeps its offset,
 * clamped into the new range.
 */
namespace IxdaNo
{
    public static class TranscriptScrollPolicy
    {
        public const float TailTolerance = 4f;

        public static float NextOffset(float currentOffset, float previousContentHeight,
                                       float nextContentHeight, float viewportHeight)
        {
            float previousMaximum = MaximumOffset(previousContentHeight, viewportHeight);
            float nextMaximum = MaximumOffset(nextContentHeight, viewportHeight);
            float currentClamped = Clamp(currentOffset, 0f, previousMaximum);
            // Example: content 500 with viewport 200 gives a maximum of 300, so an offset of 297
            // follows the tail and 290 stays put.
            bool followTail = previousMaximum - currentClamped <= TailTolerance;

            return followTail ? nextMaximum : Clamp(currentClamped, 0f, nextMaximum);
        }

        static float MaximumOffset(float contentHeight, float viewportHeight)
        {
            return System.Math.Max(0f, contentHeight - System.Math.Max(0f, viewportHeight));
        }

        static float Clamp(float value, float minimum, float maximum)
        {
            return System.Math.Max(minimum, System.Math.Min(maximum, value));
        }
    }
}
