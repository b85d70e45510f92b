/*
 * Describes retry-queue batches saved on disk. A decoded batch carries its compressed payload and
 * identifiers, and a load result pairs a file path with that batch or with none.
 */
namespace Lanmera.Telemetry
{
    /// <summary>
    /// One upload attempt's exact compressed bytes on disk.
    /// </summary>
    public sealed class TelemetryPendingBatch
    {
        internal string PendingPath { get; }
        public byte[] CompressedBytes { get; }
        public int SchemaVersion { get; }
        public string SessionId { get; }
        public string InstallId { get; }
        public string BatchId { get; }

        /// <summary>
        /// Internal, so only this assembly builds batches; the byte array is kept as passed in, not
        /// copied.
        /// </summary>
        internal TelemetryPendingBatch(string pendingPath, byte[] compressedBytes, int schemaVersion, string sessionId, string installId, string batchId)
        {
            PendingPath = pendingPath;
            CompressedBytes = compressedBytes;
            SchemaVersion = schemaVersion;
            SessionId = sessionId;
            InstallId = installId;
            BatchId = batchId;
        }
    }

    /// <summary>Distinguishes an undecodable candidate from an empty retry queue.</summary>
    public sealed class TelemetryPendingBatchLoad
    {
        public string PendingPath { get; }
        public TelemetryPendingBatch Batch { get; }
        /// <summary>
        /// False means the candidate at PendingPath could not be decoded into a batch.
        /// </summary>
        public bool IsValid => Batch != null;

        internal TelemetryPendingBatchLoad(string pendingPath, TelemetryPendingBatch batch)
        {
            PendingPath = pendingPath;
            Batch = batch;
        }
    }
}
