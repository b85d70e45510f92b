/*
 * Holds the console's editable line and a capped history of submitted lines, with shell-style
 * up/down recall. Opening seeds the text with "!". Submit, Open and Close all park the recall
 * cursor past the newest entry and drop any saved draft.
 */
using System;
using System.Collections.Generic;

namespace IxdaNo
{
    /// <summary>Pure text/history state for the ephemeral command console, including the bare `!`.</summary>
    public sealed class CommandConsoleState
    {
        /// <summary>
        /// When a 33rd line is stored, the oldest entry is removed.
        /// </summary>
        public const int HistoryCapacity = 32;
        private readonly List<string> _history = new List<string>();
        /// <summary>
        /// Ranges from 0 to the history count. A value equal to the count means a fresh line is
        /// being edited, not a stored entry.
        /// </summary>
        private int _historyIndex;
        private string _historyDraft = "";
        private string _text = "";

        public bool IsOpen { get; private set; }

        public string Text
        {
            get => _text;
            // Null is stored as empty, so Trim and comparisons never see null.
            set => _text = value ?? "";
        }

        public void Open()
        {
            IsOpen = true;
            Text = "!";
            ResetHistoryCursor();
        }

        public void Close()
        {
            IsOpen = false;
            Text = "";
            ResetHistoryCursor();
        }

        /// <summary>Returns the trimmed submission; a nonempty, non-sentinel line is stored as recent history.</summary>
        public string Submit()
        {
            var line = Text.Trim();
            Text = "";
            if (line.Length > 0 && line != "!")
            {
                // A line identical to the newest entry is not stored again. Blank lines and a bare
                // "!" never enter history.
                if (_history.Count == 0 || !string.Equals(_history[_history.Count - 1], line, StringComparison.Ordinal))
                {
                    _history.Add(line);
                    if (_history.Count > HistoryCapacity) _history.RemoveAt(0);
                }
            }
            ResetHistoryCursor();
            return line;
        }

        public void HistoryUp()
        {
            if (_history.Count == 0) return;
            // Leaving the fresh line saves it as the draft, so HistoryDown can restore it.
            if (_historyIndex == _history.Count) _historyDraft = Text;
            if (_historyIndex > 0) _historyIndex--;
            Text = _history[_historyIndex];
        }

        public void HistoryDown()
        {
            // Already on the fresh line, so there is nothing below it.
            if (_historyIndex >= _history.Count) return;
            if (_historyIndex < _history.Count - 1)
            {
                _historyIndex++;
                Text = _history[_historyIndex];
            }
            else
            {
                // Stepping past the newest entry returns to the saved draft.
                _historyIndex = _history.Count;
                Text = _historyDraft;
            }
        }

        private void ResetHistoryCursor()
        {
            _historyIndex = _history.Count;
            _historyDraft = "";
        }
    }
}
