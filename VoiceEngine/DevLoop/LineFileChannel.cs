using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VoiceEngine.DevLoop
{
    /// <summary>
    /// Diagnostic line-command inbox. The file is recreated at startup and its end-of-file
    /// offset recorded; every poll drains the whole lines added since, in order and exactly
    /// once. A partial line stays unread, and lines starting with '#' are skipped.
    /// </summary>
    public sealed class LineFileChannel
    {
        private readonly string _path;
        private long _position;

        public LineFileChannel(string path, string headerComment = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A channel path is required.", nameof(path));
            }

            // A relative path resolves once against the current directory here, so later polls
            // keep reading the same file even if the working directory changes.
            _path = Path.GetFullPath(path);
            try
            {
                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string header = string.IsNullOrWhiteSpace(headerComment)
                    ? ""
                    : "# " + headerComment.Trim().TrimStart('#').TrimStart() + "\n";
                // Truncates any earlier run's file so stale commands are never replayed; UTF-8
                // without a BOM keeps the first byte from sticking to the header line.
                File.WriteAllText(_path, header, new UTF8Encoding(false));
                // Starting past the header means the header comment is never returned, even though
                // Poll would skip it anyway.
                _position = new FileInfo(_path).Length;
            }
            catch
            {
                // Any setup failure disables the channel instead of throwing; a null path makes
                // every Poll return an empty list.
                _path = null;
            }
        }

        /// <summary>Returns the complete (newline-terminated) non-comment lines added since the
        /// previous Poll. A line still being written — no trailing newline yet — stays unread
        /// for the next Poll. Never throws.</summary>
        public IReadOnlyList<string> Poll()
        {
            var lines = new List<string>();
            if (_path == null)
            {
                return lines;
            }

            try
            {
                // Sharing ReadWrite and Delete lets another process keep appending, or replace the
                // file, while the poll holds it open.
                using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than the recorded offset was truncated or replaced, so reading
                // restarts from the beginning.
                if (stream.Length < _position)
                {
                    _position = 0;
                }
                if (stream.Length == _position)
                {
                    return lines;
                }

                stream.Seek(_position, SeekOrigin.Begin);
                var buffer = new byte[stream.Length - _position];
                int read = stream.Read(buffer, 0, buffer.Length);
                // Searches only the bytes actually read; with read = 0 the start index is -1,
                // which returns -1 and leaves the partial data unread.
                int lastNewline = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
                if (lastNewline < 0)
                {
                    return lines;
                }

                // Decoding stops at a newline byte, which never occurs inside a UTF-8 multibyte
                // sequence, so a character is never split across polls.
                string text = Encoding.UTF8.GetString(buffer, 0, lastNewline + 1);
                // The offset advances only past the last complete line; for 10 bytes ending
                // "ab\ncd" it moves 8, and "cd" waits.
                _position += lastNewline + 1;
                foreach (string raw in text.Split('\n'))
                {
                    // Trim also strips the '\r' of CRLF lines.
                    string line = raw.Trim();
                    if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                    {
                        lines.Add(line);
                    }
                }
            }
            catch
            {
                // A failed poll (locked / mid-replace file) is simply retried on the next poll.
            }

            return lines;
        }
    }
}
