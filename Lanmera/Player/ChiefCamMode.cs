namespace Lanmera.Player
{
    /// <summary>
    /// Camera modes for the human-facing chief takeover instrument.
    /// </summary>
    public enum ChiefCamMode
    {
        /// <summary>
        /// The chief's seat is stationary and continuously operable.
        /// </summary>
        FirstPerson,
        /// <summary>
        /// Cursor angle moves the same seated camera instead of blending into an overhead map.
        /// </summary>
        Flyover,
        /// <summary>
        /// Rear-set over-the-shoulder camera retained for existing captures and debugging.
        /// </summary>
        FollowCam
    }
}
