/*
 * Holds one array of eight input commands, allocated once and reused, with the newest at index 0.
 * Set fills the three newest slots and resets the rest to default. SetFromHistory fills every slot
 * by age from ChiefPredictionHistory.NewestInput.
 */
namespace Lanmera.Networking
{
    /// <summary>
    /// Unreliable-RPC payload holding the owner's newest inputs, newest first.
    /// </summary>
    public sealed class ChiefInputBatch
    {
        public const int InputCount = 8;

        public ChiefInputBatch()
        {
            Inputs = new ChiefInputCommand[InputCount];
        }

        public ChiefInputCommand[] Inputs { get; }

        public void Set(
            ChiefInputCommand latest,
            ChiefInputCommand previous,
            ChiefInputCommand previousPrevious)
        {
            Inputs[0] = latest;
            Inputs[1] = previous;
            Inputs[2] = previousPrevious;
            // Older slots are reset so values from a previous fill are not sent again.
            for (int index = 3; index < Inputs.Length; index++)
            {
                Inputs[index] = default;
            }
        }

        /// <summary>
        /// Fills every slot from the owner's prediction history, newest first.
        /// </summary>
        public void SetFromHistory(ChiefPredictionHistory history)
        {
            if (history == null)
            {
                throw new System.ArgumentNullException(nameof(history));
            }

            for (int index = 0; index < Inputs.Length; index++)
            {
                Inputs[index] = history.NewestInput(index);
            }
        }
    }
}
