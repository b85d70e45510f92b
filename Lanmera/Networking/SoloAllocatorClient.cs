/*
 * Asks an allocator service over HTTP for a solo server ticket without blocking the caller, using
 * Unity's web request. Start builds and sends one JSON POST. The caller then polls IsDone or
 * Result, and both call CompleteIfReady to turn a finished request into a SoloAllocatorResult
 * through ClassifyResponse. Transport failures and unreadable or unexpected replies all become
 * NetworkError results, and Dispose aborts a request that is still running.
 */
using System;
using IxdaNo;
using UnityEngine;
using UnityEngine.Networking;

namespace Lanmera.Networking
{
    /// <summary>
    /// Cannot be changed after construction, and its text fields are never null. Address, Port,
    /// JoinCode, TicketId and expiry are only filled for a Ticket, and RetryAfterSeconds only for
    /// rate limits and missing capacity.
    /// </summary>
    public sealed class SoloAllocatorResult
    {
        internal SoloAllocatorResult(
            SoloAllocationOutcome outcome, string detail,
            string address = "", ushort port = 0, string joinCode = "", string ticketId = "",
            long expiresAtEpochSeconds = 0, int retryAfterSeconds = 0)
        {
            Outcome = outcome;
            Detail = detail ?? string.Empty;
            Address = address ?? string.Empty;
            Port = port;
            JoinCode = joinCode ?? string.Empty;
            TicketId = ticketId ?? string.Empty;
            ExpiresAtEpochSeconds = expiresAtEpochSeconds;
            RetryAfterSeconds = retryAfterSeconds;
        }

        public SoloAllocationOutcome Outcome { get; }
        public string Address { get; }
        public ushort Port { get; }
        public string JoinCode { get; }
        public string TicketId { get; }
        public long ExpiresAtEpochSeconds { get; }
        public int RetryAfterSeconds { get; }
        public string Detail { get; }
    }

    // Runs the allocator request without blocking; the caller supplies the bearer token.
    public sealed class SoloAllocatorClient : IDisposable
    {
        /// <summary>
        /// JsonUtility maps public fields by name, so these field names are the JSON keys.
        /// </summary>
        [Serializable]
        private sealed class TicketRequest
        {
            public int protocol_version;
            // The exact build version, not its UI label.
            public string build_version = string.Empty;
        }
        /// <summary>
        /// The port is read as an int so values outside the ushort range can be rejected before it
        /// is narrowed.
        /// </summary>
        [Serializable] private sealed class TicketEndpoint { public int port; public string address = string.Empty; }
        [Serializable] private sealed class TicketAdmission { public string join_code = string.Empty; }
        [Serializable]
        private sealed class TicketResponse
        {
            public string ticket_id = string.Empty;
            public TicketEndpoint endpoint;
            public TicketAdmission admission;
            public long expires_at_epoch_s;
        }
        [Serializable]
        private sealed class ErrorResponse
        {
            public string error = string.Empty;
            public int expected;
            public int retry_after_seconds;
        }

        /// <summary>
        /// Passed to the web request's timeout, which is counted in seconds.
        /// </summary>
        private const int RequestTimeoutSeconds = 10;
        private UnityWebRequest _request;
        private UnityWebRequestAsyncOperation _operation;
        private SoloAllocatorResult _result;

        /// <summary>
        /// There is no callback; reading either property polls the request and stores the result
        /// the first time it is complete.
        /// </summary>
        public bool IsDone { get { CompleteIfReady(); return _result != null; } }
        public SoloAllocatorResult Result { get { CompleteIfReady(); return _result; } }

        /// <summary>
        /// Can be used once only: a second call throws, even after a failed start. Any exception
        /// while building the request becomes a NetworkError result instead of reaching the caller.
        /// </summary>
        public void Start(string allocatorBaseUrl, string token, int protocolVersion, string buildVersion)
        {
            if (_operation != null || _result != null)
                throw new InvalidOperationException("This allocator request has already started.");
            try
            {
                // Trailing slashes on the base URL are removed so the path is not joined with a
                // double slash.
                string url = (allocatorBaseUrl ?? string.Empty).TrimEnd('/') + "/v1/solo-tickets";
                var body = JsonUtility.ToJson(new TicketRequest
                {
                    protocol_version = protocolVersion, build_version = buildVersion ?? string.Empty,
                });
                _request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = RequestTimeoutSeconds,
                };
                _request.SetRequestHeader("Content-Type", "application/json");
                // A null token is sent as an empty bearer value.
                _request.SetRequestHeader("Authorization", "Bearer " + (token ?? string.Empty));
                _operation = _request.SendWebRequest();
            }
            catch (Exception exception) { _result = NetworkError("Could not start request: " + exception.Message); }
        }

        /// <summary>
        /// Depends only on the status code and the body, so any status and body pair can be
        /// classified without a request.
        /// </summary>
        public static SoloAllocatorResult ClassifyResponse(long statusCode, string body)
        {
            // 201 is the only success. A missing object, a blank id, address or join code, a port
            // outside 1 to 65535, or an expiry of zero or less is treated as a network error.
            if (statusCode == 201)
            {
                try
                {
                    var response = JsonUtility.FromJson<TicketResponse>(body);
                    if (response == null || response.endpoint == null || response.admission == null ||
                        string.IsNullOrWhiteSpace(response.ticket_id) ||
                        string.IsNullOrWhiteSpace(response.endpoint.address) ||
                        response.endpoint.port < 1 || response.endpoint.port > 65535 ||
                        string.IsNullOrWhiteSpace(response.admission.join_code) ||
                        response.expires_at_epoch_s <= 0)
                    {
                        return NetworkError("Allocator returned an invalid ticket response.");
                    }
                    return new SoloAllocatorResult(
                        SoloAllocationOutcome.Ticket, "Ticket allocated.",
                        response.endpoint.address, (ushort)response.endpoint.port,
                        response.admission.join_code, response.ticket_id,
                        response.expires_at_epoch_s);
                }
                catch (Exception)
                {
                    return NetworkError("Allocator returned an unreadable ticket response.");
                }
            }

            // For other statuses the body must hold a non-empty error code. Each known case needs
            // both the status and the code to match, so a 429 with any other code falls through to
            // the plain HTTP message.
            ErrorResponse error;
            try { error = JsonUtility.FromJson<ErrorResponse>(body); }
            catch (Exception) { error = null; }
            if (error == null || string.IsNullOrEmpty(error.error))
                return NetworkError("Allocator returned an unreadable response.");

            if (statusCode == 401 && error.error == "unauthorized")
                return new SoloAllocatorResult(SoloAllocationOutcome.Unauthorized, "Allocator authorization was rejected.");
            if (statusCode == 409 && error.error == "protocol_mismatch")
                return new SoloAllocatorResult(SoloAllocationOutcome.ProtocolMismatch,
                    error.expected > 0 ? "Allocator expects protocol " + error.expected + "."
                    : "Allocator protocol does not match this build.");
            if (statusCode == 429 && error.error == "rate_limited")
                return new SoloAllocatorResult(SoloAllocationOutcome.RateLimited, "Allocator request limit reached.", retryAfterSeconds: error.retry_after_seconds);
            if (statusCode == 503 && error.error == "capacity_unavailable")
                return new SoloAllocatorResult(SoloAllocationOutcome.CapacityUnavailable, "No solo server is currently available.", retryAfterSeconds: error.retry_after_seconds);
            return NetworkError("Allocator returned HTTP " + statusCode + ".");
        }

        /// <summary>
        /// Aborts only a request that is still running, and can be called more than once. A result
        /// already stored stays readable.
        /// </summary>
        public void Dispose()
        {
            if (_operation != null && !_operation.isDone) _request?.Abort();
            _request?.Dispose();
            _request = null;
            _operation = null;
        }

        /// <summary>
        /// HTTP error statuses are not treated as transport failures here, so their bodies still
        /// reach ClassifyResponse.
        /// </summary>
        private void CompleteIfReady()
        {
            if (_result != null || _operation == null || !_operation.isDone) return;
            if (_request.result == UnityWebRequest.Result.ConnectionError ||
                _request.result == UnityWebRequest.Result.DataProcessingError)
            {
                _result = NetworkError(_request.error);
                return;
            }
            _result = ClassifyResponse(_request.responseCode, _request.downloadHandler?.text ?? string.Empty);
        }

        /// <summary>
        /// A blank detail is replaced with a general message.
        /// </summary>
        private static SoloAllocatorResult NetworkError(string detail) =>
            new SoloAllocatorResult(SoloAllocationOutcome.NetworkError,
                string.IsNullOrWhiteSpace(detail) ? "Could not reach the allocator." : detail);
    }
}
