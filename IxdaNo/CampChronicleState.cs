using System;

namespace IxdaNo
{
    /// <summary>Pure campfire-chronicle state: unread count, reveal, and the follow-latest switch.</summary>
    public sealed class CampChronicleState
    {
        private bool _hasObservedTranscript;
        private string _newestIdentity = "";
        public bool IsOpen { get; private set; }
        public bool FollowLatest { get; private set; } = true;
        public int UnreadCount { get; private set; }

        /// <summary>"" | "1"…"9" | "9+" — appended to the "Camp Chronicle" button.</summary>
        public string UnreadLabel =>
            UnreadCount > 0 ? (UnreadCount > 9 ? "9+" : UnreadCount.ToString()) : "";

        /// <summary>
        /// Poll tick: feed it the transcript's newest identity. A changed entry identity counts one
        /// unread line once the chronicle has lived at least one tick, and only when unseen.
        /// </summary>
        public void Observe(string newestIdentity)
        {
            // Null is treated as an empty transcript so the identity comparison stays ordinal on
            // strings.
            var newest = newestIdentity ?? "";
            // The very first tick only records a baseline; existing history is never counted as
            // unread.
            if (_hasObservedTranscript && string.Equals(_newestIdentity, newest, StringComparison.Ordinal)) return;
            // A change to empty (a cleared transcript) is recorded but never counts as a new line.
            var grew = _hasObservedTranscript && newest.Length > 0;
            _hasObservedTranscript = true;
            _newestIdentity = newest;
            // Lines are unread while closed or while the reader has scrolled away from the newest
            // line; the count caps at 99 though the label shows "9+" past 9.
            if (grew && (!IsOpen || !FollowLatest))
                UnreadCount = Math.Min(99, UnreadCount + 1);
        }

        /// <summary>
        /// Opening and closing both resume following the latest line; only opening or jumping
        /// clears the count.
        /// </summary>
        public void Open() { IsOpen = true; FollowLatest = true; UnreadCount = 0; }
        public void Close() { IsOpen = false; FollowLatest = true; }
        public void ScrollAway() { FollowLatest = false; }
        public void JumpToLatest() { FollowLatest = true; UnreadCount = 0; }
    }
}
