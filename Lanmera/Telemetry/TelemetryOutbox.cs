/*
 * Keeps telemetry events durable on disk and turns them into compressed batches that wait to be
 * sent. Enqueue writes each event as its own journal file named "session__event.jsonl", using a
 * temporary file that is then renamed. FlushAll groups journal files by session and cuts each
 * group into chunks. Each chunk becomes one gzip file in the pending directory, named after a hash
 * of its event ids, and its journal files are then deleted. LoadNextPending walks pending files in
 * name order through a cached queue and checks each file's name against its contents; the caller
 * then removes the file with Acknowledge or moves it aside with Quarantine. Every member that
 * touches files holds _sync, and the two counters are cached values that the code adjusts as files
 * are written, moved and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanmera.Telemetry
{
    /// <summary>
    /// Durable event journal and compressed pending-batch state.
    /// </summary>
    public sealed class TelemetryOutbox
    {
        /// <summary>
        /// Caps how many pending paths one refill of _pendingQueue takes from the directory
        /// listing.
        /// </summary>
        private const int PendingScanLimit = 512;
        /// <summary>
        /// Serializes all file work on this instance; it is an in-process lock, so it does not
        /// coordinate separate processes.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _journalRoot;
        private readonly string _pendingRoot;
        private readonly string _quarantineRoot;
        /// <summary>
        /// Caches pending paths in ordinal order between loads; entries can go stale once files are
        /// deleted or moved, and PeekNextPendingPath drops those.
        /// </summary>
        private readonly Queue<string> _pendingQueue = new Queue<string>();
        /// <summary>
        /// Both counters start from a directory scan and are then adjusted on writes, moves and
        /// deletes; the decrements are guarded so a counter never goes below zero.
        /// </summary>
        private int _journalCount;
        private int _pendingCount;

        public TelemetryOutbox(string telemetryRoot)
        {
            if (string.IsNullOrWhiteSpace(telemetryRoot)) throw new ArgumentException("A telemetry root is required.", nameof(telemetryRoot));
            _journalRoot = Path.Combine(telemetryRoot, "journal");
            _pendingRoot = Path.Combine(telemetryRoot, "pending");
            _quarantineRoot = Path.Combine(telemetryRoot, "quarantine");
            Directory.CreateDirectory(_journalRoot);
            Directory.CreateDirectory(_pendingRoot);
            // A failed enumeration leaves the count at zero rather than failing construction; the
            // quarantine directory is not created here but later, in Quarantine.
            try { _journalCount = Directory.EnumerateFiles(_journalRoot, "*.jsonl").Count(); }
            catch { _journalCount = 0; }
            try { _pendingCount = Directory.EnumerateFiles(_pendingRoot, "*.jsonl.gz").Count(); }
            catch { _pendingCount = 0; }
        }

        /// <summary>
        /// Volatile reads let callers read the counters without taking _sync.
        /// </summary>
        public int JournalCount => System.Threading.Volatile.Read(ref _journalCount);
        public int PendingCount => System.Threading.Volatile.Read(ref _pendingCount);

        public IReadOnlyList<string> PendingFiles
        {
            get
            {
                lock (_sync)
                {
                    try
                    {
                        // Ordinal order sorts by session id and then by batch hash, not by
                        // creation time; an enumeration failure yields an empty list.
                        return Directory.EnumerateFiles(_pendingRoot, "*.jsonl.gz")
                            .OrderBy(path => path, StringComparer.Ordinal).ToArray();
                    }
                    catch { return Array.Empty<string>(); }
                }
            }
        }

        /// <summary>
        /// Returns one entry per journal file, each being that file's single event line with its
        /// trailing newline removed; a file that fails to read is skipped, and a directory failure
        /// returns whatever was collected so far.
        /// </summary>
        public IReadOnlyList<string> ReadJournalLines()
        {
            lock (_sync)
            {
                var lines = new List<string>();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(_journalRoot, "*.jsonl").OrderBy(candidate => candidate, StringComparer.Ordinal))
                    {
                        try { lines.Add(File.ReadAllText(file, Encoding.UTF8).TrimEnd('\r', '\n')); }
                        catch (IOException) { }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                return lines;
            }
        }

        /// <summary>
        /// Peeks rather than dequeues, so the same path comes back on every call until its file is
        /// gone. Returns null once both the queue and a fresh refill are empty.
        /// </summary>
        private string PeekNextPendingPath()
        {
            while (true)
            {
                if (_pendingQueue.Count == 0)
                {
                    RefillPendingQueue();
                    if (_pendingQueue.Count == 0) return null;
                }

                var candidate = _pendingQueue.Peek();
                // Paths whose files were acknowledged, quarantined or removed by other means are
                // discarded here, and the loop tries the next one.
                if (File.Exists(candidate)) return candidate;
                _pendingQueue.Dequeue();
            }
        }

        /// <summary>
        /// Sorting happens before Take, so each refill holds the first 512 names in ordinal order;
        /// later files are picked up by the next refill once the queue drains. A missing directory
        /// simply leaves the queue empty.
        /// </summary>
        private void RefillPendingQueue()
        {
            try
            {
                foreach (var candidate in Directory.EnumerateFiles(_pendingRoot, "*.jsonl.gz", SearchOption.TopDirectoryOnly)
                    .OrderBy(candidate => candidate, StringComparer.Ordinal).Take(PendingScanLimit))
                    _pendingQueue.Enqueue(candidate);
            }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Returns null when nothing is pending. A load that carries a path with a null batch marks
        /// a file whose name or contents failed the identity checks.
        /// </summary>
        public TelemetryPendingBatchLoad LoadNextPending()
        {
            lock (_sync) { return LoadNextPendingLocked(); }
        }

        private TelemetryPendingBatchLoad LoadNextPendingLocked()
        {
            var path = PeekNextPendingPath();
            if (path == null) return null;
            // The file name must be two 32-character lowercase hex ids joined by "__" and ending
            // in ".jsonl.gz".
            if (!TryReadFileIdentity(path, out var sessionId, out var expectedBatchId))
                return new TelemetryPendingBatchLoad(path, null);

            // The whole compressed file is read into memory and handed to the batch as is; I/O
            // errors from this read are not caught here and reach the caller.
            var compressed = File.ReadAllBytes(path);
            // Every line must carry the session id found in the file name, and the batch id in the
            // name must equal the hash of the event ids taken in line order.
            if (!TryReadBatchIdentity(compressed, expectedBatchId, out var schemaVersion, out var batchSession, out var installId)
                || !string.Equals(batchSession, sessionId, StringComparison.Ordinal))
                return new TelemetryPendingBatchLoad(path, null);

            var batch = new TelemetryPendingBatch(path, compressed, schemaVersion, sessionId, installId, expectedBatchId);
            return new TelemetryPendingBatchLoad(path, batch);
        }

        /// <summary>Delete only batch.PendingPath.</summary>
        public void Acknowledge(TelemetryPendingBatch batch)
        {
            // The path must resolve directly under the pending directory. File.Delete does not
            // throw for a missing file, so the earlier existence check keeps the counter from
            // dropping twice.
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            lock (_sync)
            {
                var path = RequireDirectPendingFile(batch.PendingPath);
                var existed = File.Exists(path);
                File.Delete(path);
                if (existed && _pendingCount > 0) _pendingCount--;
            }
        }

        /// <summary>Move an observed pending file out of the retry rotation.</summary>
        public string Quarantine(string pendingPath)
        {
            lock (_sync)
            {
                var path = RequireDirectPendingFile(pendingPath);
                // Unlike Acknowledge, quarantining a file that is not there throws.
                if (!File.Exists(path)) throw new FileNotFoundException("The pending batch does not exist.", path);
                Directory.CreateDirectory(_quarantineRoot);
                var target = Path.Combine(_quarantineRoot, Path.GetFileName(path));
                // On a name clash the loop retries with a random suffix. For example, quarantining
                // a second "s__b.jsonl.gz" lands it as "s__b.jsonl.gz.<32 hex>". An IOException
                // while no target exists is rethrown.
                while (true)
                {
                    try
                    {
                        File.Move(path, target);
                        if (_pendingCount > 0) _pendingCount--;
                        return target;
                    }
                    catch (IOException) when (File.Exists(target) || Directory.Exists(target))
                    {
                        target = Path.Combine(_quarantineRoot, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N"));
                    }
                }
            }
        }

        /// <summary>
        /// Both ids must be 32 lowercase hex characters, so they can contain neither "__" nor path
        /// characters. Writing the same session and event pair again is a no-op.
        /// </summary>
        public void Enqueue(string sessionId, string eventId, string line)
        {
            RequireId(sessionId, nameof(sessionId));
            RequireId(eventId, nameof(eventId));
            if (string.IsNullOrWhiteSpace(line)) throw new ArgumentException("An event line is required.", nameof(line));
            lock (_sync)
            {
                var path = Path.Combine(_journalRoot, $"{sessionId}__{eventId}.jsonl");
                if (File.Exists(path)) return;
                // The temporary name is unique, and write-through plus Flush(true) put the bytes
                // on disk before the rename, so the journal name only ever appears with complete
                // content.
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    var bytes = new UTF8Encoding(false).GetBytes(line + "\n");
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                    }
                    // Checks again after the slow write in case the same event's file appeared in
                    // the meantime.
                    if (File.Exists(path))
                    {
                        File.Delete(temporary);
                        return;
                    }
                    File.Move(temporary, path);
                    _journalCount++;
                }
                finally
                {
                    // Removes the temporary file whenever the write or the move failed; cleanup
                    // errors are swallowed so the original exception survives.
                    try { if (File.Exists(temporary)) File.Delete(temporary); }
                    catch { }
                }
            }
        }

        /// <summary>Group durable events by session into bounded, content-addressed batches.</summary>
        public int FlushAll(int maximumEventsPerBatch)
        {
            // Returns the number of chunks processed. For example, 250 events of one session with
            // a maximum of 100 give chunks of 100, 100 and 50, and a result of 3. The count
            // includes chunks that FlushBatch skips or whose pending file already existed.
            if (maximumEventsPerBatch <= 0) throw new ArgumentOutOfRangeException(nameof(maximumEventsPerBatch));
            lock (_sync)
            {
            var journal = Directory.EnumerateFiles(_journalRoot, "*.jsonl")
                .OrderBy(path => path, StringComparer.Ordinal).ToArray();
            var created = 0;
            // Journal files whose names do not yield a valid session id are left in the journal.
            foreach (var group in journal.GroupBy(SessionIdFromJournalPath).Where(group => group.Key != null))
            {
                // Ordinal order fixes the event order inside a chunk, and so also the chunk's
                // batch id.
                var paths = group.OrderBy(path => path, StringComparer.Ordinal).ToArray();
                for (var offset = 0; offset < paths.Length; offset += maximumEventsPerBatch)
                {
                    var chunk = paths.Skip(offset).Take(maximumEventsPerBatch).ToArray();
                    FlushBatch(group.Key, chunk);
                    created++;
                }
            }
            return created;
            }
        }

        /// <summary>
        /// Stable 128-bit id for newline-joined UTF-8 event ids.
        /// </summary>
        public static string DeterministicBatchId(IEnumerable<string> eventIds)
        {
            // A null sequence is treated as empty. The batch id is the first 16 bytes of the
            // SHA-256 of the ids joined by "\n", written as 32 lowercase hex characters. That
            // matches IsId, so the result can serve as a file-name id.
            var joined = string.Join("\n", eventIds ?? Array.Empty<string>());
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                var value = new StringBuilder(32);
                for (var i = 0; i < 16; i++) value.Append(hash[i].ToString("x2"));
                return value.ToString();
            }
        }

        private void FlushBatch(string sessionId, string[] journalPaths)
        {
            // If any event id fails to parse, the whole chunk is skipped and its journal files
            // stay in place.
            var ids = journalPaths.Select(EventIdFromJournalPath).ToArray();
            if (ids.Any(id => id == null)) return;
            var batchId = DeterministicBatchId(ids);
            // The same events always produce the same name. So a flush that is rerun after a crash
            // between the move and the journal deletes finds the pending file and only deletes the
            // journal files.
            var pending = Path.Combine(_pendingRoot, $"{sessionId}__{batchId}.jsonl.gz");
            var temporary = pending + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (!File.Exists(pending))
                {
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                    using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)))
                    {
                        // Each event's stored newline is trimmed and WriteLine adds the platform
                        // line ending; the reader's ReadLine accepts either ending.
                        foreach (var path in journalPaths) writer.WriteLine(File.ReadAllText(path, Encoding.UTF8).TrimEnd('\r', '\n'));
                    }
                    // The using blocks have already closed the gzip stream by this point, so the
                    // renamed file holds a complete gzip trailer.
                    File.Move(temporary, pending);
                    _pendingCount++;
                }
                // Journal files are deleted only after the pending file exists, so a failure
                // before this point leaves the events in the journal.
                foreach (var path in journalPaths)
                {
                    var existed = File.Exists(path);
                    File.Delete(path);
                    if (existed && _journalCount > 0) _journalCount--;
                }
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// GetFileNameWithoutExtension strips ".jsonl", and the stem must split on "__" into
        /// exactly two parts.
        /// </summary>
        private static string SessionIdFromJournalPath(string path)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            var parts = stem.Split(new[] { "__" }, StringSplitOptions.None);
            if (parts.Length != 2 || !IsId(parts[0])) return null;
            return parts[0];
        }

        /// <summary>
        /// Uses the same split as SessionIdFromJournalPath but validates and returns the second
        /// part.
        /// </summary>
        private static string EventIdFromJournalPath(string path)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            var parts = stem.Split(new[] { "__" }, StringSplitOptions.None);
            if (parts.Length != 2 || !IsId(parts[1])) return null;
            return parts[1];
        }

        /// <summary>
        /// GetFullPath resolves relative segments such as "..", so the path must land directly in
        /// the pending directory and not in a subfolder. The comparison ignores case when the
        /// separator is a backslash.
        /// </summary>
        private string RequireDirectPendingFile(string pendingPath)
        {
            if (string.IsNullOrWhiteSpace(pendingPath)) throw new ArgumentException("A pending path is required.", nameof(pendingPath));
            var path = Path.GetFullPath(pendingPath);
            var directory = Path.GetDirectoryName(path);
            var pending = Path.GetFullPath(_pendingRoot);
            var comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!string.Equals(directory, pending, comparison))
                throw new ArgumentException("The file must be directly under this outbox's pending directory.", nameof(pendingPath));
            return path;
        }

        /// <summary>
        /// Strips the suffix with an ordinal check, because GetFileNameWithoutExtension would
        /// remove only ".gz".
        /// </summary>
        private static bool TryReadFileIdentity(string path, out string sessionId, out string batchId)
        {
            sessionId = null; batchId = null;
            var name = Path.GetFileName(path);
            const string suffix = ".jsonl.gz";
            if (!name.EndsWith(suffix, StringComparison.Ordinal)) return false;
            var stem = name.Substring(0, name.Length - suffix.Length);
            var parts = stem.Split(new[] { "__" }, StringSplitOptions.None);
            if (parts.Length != 2 || !IsId(parts[0]) || !IsId(parts[1])) return false;
            sessionId = parts[0]; batchId = parts[1];
            return true;
        }

        /// <summary>
        /// Decompresses the batch and parses each non-blank line as a JSON object with typed
        /// fields. All lines must share schema, session and install, and event ids must be unique.
        /// A corrupt gzip stream, bad JSON or a failed conversion results in false rather than an
        /// exception.
        /// </summary>
        private static bool TryReadBatchIdentity(byte[] compressedBytes, string expectedBatchId,
            out int schemaVersion, out string sessionId, out string installId)
        {
            schemaVersion = 0; sessionId = null; installId = null;
            try
            {
                using (var input = new MemoryStream(compressedBytes))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    var eventIds = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var token = JObject.Parse(line);
                        var schema = token["schema_version"];
                        var session = token["session_id"];
                        var install = token["install_id"];
                        var eventId = token["event_id"];
                        if (schema == null || schema.Type != JTokenType.Integer || session == null || session.Type != JTokenType.String
                            || install == null || install.Type != JTokenType.String || eventId == null || eventId.Type != JTokenType.String)
                            return false;
                        var schemaLong = schema.Value<long>();
                        var sessionText = session.Value<string>();
                        var installText = install.Value<string>();
                        var eventIdText = eventId.Value<string>();
                        // The schema version must fit in 1 through int.MaxValue, so the cast below
                        // cannot overflow.
                        if (schemaLong <= 0 || schemaLong > int.MaxValue || !IsId(sessionText) || !IsId(installText) || !IsId(eventIdText))
                            return false;
                        if (eventIds.Contains(eventIdText)) return false;
                        if (eventIds.Count == 0)
                        {
                            // The first line sets the identity that every later line is compared
                            // against.
                            schemaVersion = (int)schemaLong; sessionId = sessionText; installId = installText;
                        }
                        else if (schemaVersion != (int)schemaLong || !string.Equals(sessionId, sessionText, StringComparison.Ordinal)
                            || !string.Equals(installId, installText, StringComparison.Ordinal)) return false;
                        eventIds.Add(eventIdText);
                    }
                    // A file with no event lines fails, even though its name may be well formed.
                    return eventIds.Count > 0 && string.Equals(DeterministicBatchId(eventIds), expectedBatchId, StringComparison.Ordinal);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is JsonException || ex is IOException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                return false;
            }
        }

        private static void RequireId(string value, string argument)
        {
            if (!IsId(value)) throw new ArgumentException("Expected a 32-character lowercase hexadecimal id.", argument);
        }

        /// <summary>
        /// Accepts exactly 32 characters from 0-9 and a-f, so uppercase hex is rejected.
        /// </summary>
        private static bool IsId(string value) =>
            value != null && value.Length == 32 && value.All(character => character >= '0' && character <= '9' || (character >= 'a' && character <= 'f'));
    }
}
