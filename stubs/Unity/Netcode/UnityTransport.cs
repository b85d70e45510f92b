// Stand-in for the Unity Transport package: UnityTransport carries length-prefixed frames over TCP between processes
// (TLS with the PEM secrets when set), measures the round trip with pings and hands what arrives to the frame loop.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Unity Transport itself sends over UDP and builds reliability and ordering in its pipelines;
    /// this stub uses one TCP connection per peer instead, so nothing is lost or reordered, and
    /// delays are those of TCP.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        // A frame is its length (int32 LE, counting the type byte) then a type byte then the payload; these two types
        // are the transport's own, the others go up to the NetworkManager.
        const byte Ping = 250, Pong = 251;
        const int MaxFrame = 16 << 20;

        internal string Address { get; private set; } = "127.0.0.1";
        internal ushort Port { get; private set; } = 7777;
        internal string ListenAddress { get; private set; }
        internal string ServerCertificatePem { get; private set; }
        internal string ServerPrivateKeyPem { get; private set; }
        internal string ServerCommonName { get; private set; }
        internal string CaCertificatePem { get; private set; }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address;
            Port = port;
            ListenAddress = string.IsNullOrEmpty(listenAddress) ? ipv4Address : listenAddress;
        }

        public void SetServerSecrets(string serverCertificate, string serverPrivateKey)
        {
            ServerCertificatePem = serverCertificate;
            ServerPrivateKeyPem = serverPrivateKey;
        }

        public void SetClientSecrets(string serverCommonName, string caCertificate = null)
        {
            ServerCommonName = serverCommonName;
            CaCertificatePem = caCertificate;
        }

        public override ulong GetCurrentRtt(ulong clientId) =>
            _session != null && _session.Links.TryGetValue(clientId, out var link) ? (ulong)Math.Round(link.RttMs) : 0;

        // What the NetworkManager hears, always on the main thread: a link ready (server: the new client id; client: 0),
        // a frame, a link closed (reason null when it closed cleanly).
        internal Action<ulong> Opened;
        internal Action<ulong, byte, byte[]> Received;
        internal Action<ulong, string> Closed;

        sealed class Session
        {
            public readonly long Start = Stopwatch.GetTimestamp();
            public readonly ConcurrentDictionary<ulong, Link> Links = new ConcurrentDictionary<ulong, Link>();
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();
            public TcpListener Listener;
            public X509Certificate2 Certificate, Authority;
            public string CommonName;
            public long NextId;
            public double Now => Stopwatch.GetElapsedTime(Start).TotalSeconds;
        }

        sealed class Link
        {
            public readonly TcpClient Tcp;
            public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
            public ulong Id;
            public Stream Stream;
            public volatile bool Ending;
            public double RttMs, PeerStamp = -1, PeerStampAt;
            public Link(TcpClient tcp) { Tcp = tcp; }
        }

        Session _session;

        internal double Clock => _session?.Now ?? 0d;

        // The peer's clock (its pings carry it) as estimated now, or -1 before the first ping arrived.
        internal double PeerClock(ulong id)
        {
            var s = _session;
            if (s == null || !s.Links.TryGetValue(id, out var link)) return -1;
            lock (link) return link.PeerStamp < 0 ? -1 : link.PeerStamp + link.RttMs / 2000d + (s.Now - link.PeerStampAt);
        }

        internal bool StartListening(out string error)
        {
            error = null;
            var s = new Session();
            try
            {
                // Here TLS turns on as soon as server secrets are set; Unity Transport uses its
                // secrets only when its UseEncryption setting is on, and then over UDP as DTLS.
                if (!string.IsNullOrEmpty(ServerCertificatePem))
                {
                    using var pem = X509Certificate2.CreateFromPem(ServerCertificatePem, ServerPrivateKeyPem);
                    s.Certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
                }
            }
            catch (Exception e) { error = "the TLS server secrets cannot be read: " + e.Message; return false; }
            string host = string.IsNullOrEmpty(ListenAddress) ? Address : ListenAddress;
            try
            {
                var ip = IPAddress.TryParse(host, out var parsed) ? parsed : Dns.GetHostAddresses(host)[0];
                s.Listener = new TcpListener(ip, Port);
                s.Listener.Start();
            }
            catch (Exception e) { error = $"cannot listen on {host}:{Port}: {e.Message}"; return false; }
            _session = s;
            _ = Task.Run(() => AcceptLoop(s));
            Debug.Log($"[netcode] server listening on tcp {host}:{Port}" + (s.Certificate != null ? " (tls)" : " (plain, no tls)"));
            return true;
        }

        internal bool StartConnecting(out string error)
        {
            error = null;
            var s = new Session { CommonName = ServerCommonName };
            // A client uses TLS whenever a server name was given, with no separate switch, unlike
            // Unity Transport, which uses its client secrets only when UseEncryption is on.
            bool tls = ServerCommonName != null;
            try { if (tls && !string.IsNullOrEmpty(CaCertificatePem)) s.Authority = X509Certificate2.CreateFromPem(CaCertificatePem); }
            catch (Exception e) { error = "the certificate authority cannot be read: " + e.Message; return false; }
            _session = s;
            var link = new Link(new TcpClient());
            s.Links[0] = link;
            _ = Task.Run(() => Run(s, link, false));
            Debug.Log($"[netcode] client connecting to tcp {Address}:{Port}" + (tls ? $" (tls, server name {ServerCommonName})" : " (plain, no tls)"));
            return true;
        }

        internal void Send(ulong id, byte type, byte[] payload)
        {
            if (_session != null && _session.Links.TryGetValue(id, out var link)) link.Out.Writer.TryWrite(Frame(type, payload));
        }

        // flush: the frames already sent go out before the connection closes.
        internal void Close(ulong id, bool flush)
        {
            if (_session != null && _session.Links.TryRemove(id, out var link)) End(link, flush);
        }

        internal void StopAll(bool flush)
        {
            var s = _session;
            _session = null;
            if (s == null) return;
            s.Stop.Cancel();
            try { s.Listener?.Stop(); } catch (Exception) { }
            foreach (var link in s.Links.Values) End(link, flush);
            s.Links.Clear();
        }

        static void End(Link link, bool flush)
        {
            link.Ending = true;
            link.Out.Writer.TryComplete();
            if (!flush) link.Tcp.Dispose();
        }

        static byte[] Frame(byte type, byte[] payload)
        {
            payload ??= Array.Empty<byte>();
            var frame = new byte[5 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 1 + payload.Length);
            frame[4] = type;
            payload.CopyTo(frame, 5);
            return frame;
        }

        void Post(Session s, Action action) => StandInHost.Post(() => { if (ReferenceEquals(s, _session)) action(); });

        async Task AcceptLoop(Session s)
        {
            while (!s.Stop.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await s.Listener.AcceptTcpClientAsync(s.Stop.Token); }
                catch (Exception) { return; }
                _ = Task.Run(() => Run(s, new Link(tcp), true));
            }
        }

        // One connection: connect (client), TLS handshake, then pings every second and frames read until it closes.
        async Task Run(Session s, Link link, bool server)
        {
            string failure = null;
            bool ready = false;
            try
            {
                if (!server)
                {
                    try { await link.Tcp.ConnectAsync(Address, Port, s.Stop.Token); }
                    catch (Exception e) when (e is not OperationCanceledException) { throw new IOException($"could not connect to {Address}:{Port}: {e.Message}"); }
                }
                link.Tcp.NoDelay = true;
                link.Stream = link.Tcp.GetStream();
                if (server ? s.Certificate != null : s.CommonName != null) link.Stream = await Handshake(s, link.Stream, server);
                if (server)
                {
                    link.Id = (ulong)Interlocked.Increment(ref s.NextId);
                    s.Links[link.Id] = link;
                }
                ready = true;
                if (s.Stop.IsCancellationRequested) return;
                Post(s, () => Opened?.Invoke(link.Id));
                _ = WriteLoop(link);
                _ = PingLoop(s, link);
                var header = new byte[4];
                while (true)
                {
                    if (!await ReadFull(link.Stream, header)) break;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 1 || length > MaxFrame) throw new IOException($"bad frame length {length}");
                    var body = new byte[length];
                    if (!await ReadFull(link.Stream, body)) throw new IOException("the connection closed inside a frame");
                    byte type = body[0];
                    var payload = body.AsSpan(1).ToArray();
                    if (type == Ping)
                    {
                        double stamp = BinaryPrimitives.ReadDoubleLittleEndian(payload);
                        link.Out.Writer.TryWrite(Frame(Pong, payload));
                        lock (link) { link.PeerStamp = stamp; link.PeerStampAt = s.Now; }
                    }
                    else if (type == Pong)
                    {
                        double rtt = Math.Max(0d, (s.Now - BinaryPrimitives.ReadDoubleLittleEndian(payload)) * 1000d);
                        lock (link) link.RttMs = rtt;
                    }
                    else Post(s, () => Received?.Invoke(link.Id, type, payload));
                }
            }
            catch (Exception e)
            {
                if (!s.Stop.IsCancellationRequested && !link.Ending) failure = e.Message;
            }
            finally
            {
                link.Ending = true;
                link.Out.Writer.TryComplete();
                link.Tcp.Dispose();
                if (!ready && failure != null && !s.Stop.IsCancellationRequested)
                    StandInHost.Post(() => Debug.LogWarning($"[netcode] connection failed: {(server ? "a client's connection: " : "")}{failure}"));
                if (ready || !server)
                {
                    s.Links.TryRemove(new KeyValuePair<ulong, Link>(link.Id, link));
                    Post(s, () => Closed?.Invoke(link.Id, failure));
                }
            }
        }

        static async Task<bool> ReadFull(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read));
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        static async Task<Stream> Handshake(Session s, Stream stream, bool server)
        {
            string rejected = null;
            var ssl = new SslStream(stream, false, (sender, certificate, given, errors) =>
            {
                if (server) return true;
                rejected = CheckServer(s, certificate, given, errors);
                return rejected == null;
            });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(s.Stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                if (server) await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = s.Certificate }, timeout.Token);
                else await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = s.CommonName }, timeout.Token);
                return ssl;
            }
            catch (Exception e)
            {
                ssl.Dispose();
                throw new IOException("TLS handshake failed: " + (rejected ?? (e is OperationCanceledException ? "timed out" : e.Message)));
            }
        }

        // Null when the server's certificate chains to the given authority (or the system's, with none given) and names
        // the expected server; else why not.
        static string CheckServer(Session s, X509Certificate certificate, X509Chain given, SslPolicyErrors errors)
        {
            if (certificate == null) return "the server sent no certificate";
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                return $"the server certificate ({certificate.Subject}) does not match the name {s.CommonName}";
            if (s.Authority == null) return errors == SslPolicyErrors.None ? null : $"the server certificate is not trusted ({errors})";
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(s.Authority);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (given != null) foreach (var element in given.ChainElements) chain.ChainPolicy.ExtraStore.Add(element.Certificate);
            using var leaf = new X509Certificate2(certificate);
            if (chain.Build(leaf)) return null;
            var why = new StringBuilder();
            foreach (var status in chain.ChainStatus) why.Append(why.Length > 0 ? "; " : "").Append(status.Status);
            return $"the server certificate ({certificate.Subject}) does not chain to the given certificate authority ({why})";
        }

        static async Task WriteLoop(Link link)
        {
            try
            {
                var reader = link.Out.Reader;
                while (await reader.WaitToReadAsync())
                {
                    while (reader.TryRead(out var frame)) await link.Stream.WriteAsync(frame);
                    await link.Stream.FlushAsync();
                }
                // Closed with the frames flushed: say so to the peer, then give it a moment to close its side.
                if (link.Stream is SslStream ssl) await ssl.ShutdownAsync();
                link.Tcp.Client.Shutdown(SocketShutdown.Send);
                await Task.Delay(2000);
            }
            catch (Exception) { }
            link.Tcp.Dispose();
        }

        static async Task PingLoop(Session s, Link link)
        {
            try
            {
                var stamp = new byte[8];
                while (!link.Ending)
                {
                    BinaryPrimitives.WriteDoubleLittleEndian(stamp, s.Now);
                    if (!link.Out.Writer.TryWrite(Frame(Ping, stamp))) return;
                    await Task.Delay(1000, s.Stop.Token);
                }
            }
            catch (Exception) { }
        }
    }
}
