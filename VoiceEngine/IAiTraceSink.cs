namespace VoiceEngine
{
    /// <summary>
    /// Engine-owned seam for recording AI operations. Applications decide whether the
    /// resulting records are retained, summarized, or discarded.
    /// </summary>
    public interface IAiTraceSink
    {
        /// <summary>
        /// Called once per AI operation; the sink decides whether the record is retained.
        /// </summary>
        void Record(AiTraceRecord record);
    }
}
