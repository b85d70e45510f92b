/*
 * Runs a dedicated server and auto-join clients as separate Player processes on loopback and
 * checks join approval, lobby departure and TLS trust through their log lines and the server's
 * telemetry. Server and Client build the command lines, every test takes a free port and waits for
 * the server's listening line before starting clients, and the TLS test first generates two
 * certificate authorities and a server certificate into a temporary folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>Dedicated server and auto-join clients as separate Player processes on 127.0.0.1.</summary>
    public class MultiplayerJobTests
    {
        /// <summary>
        /// extra defaults to allowing insecure localhost, and a caller that passes its own extra
        /// drops that flag, which is how the TLS test runs secured.
        /// </summary>
        static PlayerRun Server(int port, string extra = "--allow-insecure-localhost") =>
            new PlayerRun($"--server --join-code 1234 --listen-address 127.0.0.1 --port {port} -batchmode {extra}");

        static PlayerRun Client(int port, string code, string extra = "--allow-insecure-localhost") =>
            new PlayerRun($"--multiplayer --auto-join --join-code {code} --port {port} {extra}");

        [Fact]
        public void DedicatedServer_ApprovesTwoClients_StartsTheMatch_AndRefusesAWrongCode()
        {
            int port = PlayerRun.FreePort();
            using var server = Server(port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            using var first = Client(port, "1234");
            Assert.True(first.WaitFor("[multiplayer] assigned faction 0; phase=Lobby"), first.Output);
            using var second = Client(port, "1234");
            // The second join fills the default two-player session, which moves it to Countdown
            // and then to Active.
            Assert.True(second.WaitFor("[multiplayer] assigned faction 1; phase=Countdown"), second.Output);
            Assert.True(server.WaitFor("countdown completed; match is active."), server.Output);
            Assert.True(first.WaitFor("phase=Active"), first.Output);

            // Code 9999 differs from the server's 1234, so this client is refused while the match
            // keeps running.
            using var stranger = Client(port, "9999");
            Assert.True(stranger.WaitFor("client disconnected; reason=Invite code was not accepted."), stranger.Output);
            Assert.True(server.WaitFor("rejection=InvalidInvite"), server.Output);
            // The stranger never joined the match, so the server's record of its rejection names none.
            Assert.True(server.Quit(), server.Output);
            // Single requires exactly one file under Telemetry/sessions and exactly one
            // join_rejected event in it, with each line parsed as one JSON object.
            var rejected = File.ReadLines(Directory.GetFiles(Path.Combine(server.DataFolder, "Telemetry", "sessions")).Single())
                .Select(Newtonsoft.Json.Linq.JObject.Parse).Single(e => (string)e["event_type"] == "join_rejected");
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, rejected["match_id"].Type);
        }

        [Fact]
        public void LobbyPlayerLeaving_KeepsTheOthersSeat_UntilTheLobbyReallyEmpties()
        {
            int port = PlayerRun.FreePort();
            using var server = Server(port);
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            // A three-player session is not filled by two clients, so it stays in Lobby and no
            // countdown starts.
            using var first = Client(port, "1234", "--allow-insecure-localhost --player-count 3");
            Assert.True(first.WaitFor("assigned faction 0"), first.Output);
            using (var second = Client(port, "1234", "--allow-insecure-localhost --player-count 3"))
            {
                Assert.True(second.WaitFor("assigned faction 1"), second.Output);
                Assert.True(second.Quit(), second.Output);
            }
            // The quit arrives as a lost connection, and the server keeps the lobby while one
            // human remains.
            Assert.True(server.WaitFor("client 2 left (connection lost); humans=1; phase=Lobby"), server.Output);
            Assert.DoesNotContain("lobby emptied", server.Output);
            Assert.True(first.Quit(), first.Output);
            // Only after the last lobby player leaves is the session reset.
            Assert.True(server.WaitFor("lobby emptied before match start; session reset immediately."), server.Output);
        }

        [Fact]
        public void SecureServer_AcceptsItsCertificateAuthority_AndRefusesAnother()
        {
            string folder = Directory.CreateTempSubdirectory("lanmera-tls-").FullName;
            (string caPath, X509Certificate2 ca) = Authority(folder, "trusted");
            (string otherPath, _) = Authority(folder, "other");
            // The server key signs a request for CN=localhost, which the client checks with
            // --server-common-name; the certificate is issued by the trusted authority with its
            // validity window and a fixed serial number.
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var certificate = request.Create(ca, ca.NotBefore, ca.NotAfter, new byte[] { 1, 2, 3, 4 });
                File.WriteAllText(Path.Combine(folder, "server.crt"), certificate.ExportCertificatePem());
                // Both the certificate and the private key are written as PEM files before the key
                // is disposed.
                File.WriteAllText(Path.Combine(folder, "server.key"), key.ExportPkcs8PrivateKeyPem());
            }
            int port = PlayerRun.FreePort();
            using var server = Server(port, $"--server-certificate {folder}/server.crt --server-private-key {folder}/server.key");
            Assert.True(server.WaitFor("dedicated server listening"), server.Output);
            using var trusted = Client(port, "1234", $"--certificate-authority {caPath} --server-common-name localhost");
            Assert.True(trusted.WaitFor("[multiplayer] assigned faction 0"), trusted.Output);
            using var refused = Client(port, "1234", $"--certificate-authority {otherPath} --server-common-name localhost");
            // A client holding the other authority cannot verify the server's certificate, so the
            // handshake fails and no faction is ever assigned.
            Assert.True(refused.WaitFor("TLS handshake failed"), refused.Output);
            Assert.DoesNotContain("assigned faction", refused.Output);
        }

        /// <summary>
        /// Builds a self-signed authority valid from one day ago to one day ahead and writes it as
        /// PEM named after the given name. It returns the path and the certificate, which the TLS
        /// test uses to sign the server certificate.
        /// </summary>
        static (string, X509Certificate2) Authority(string folder, string name)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN=Lanmera test {name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as an authority, without a path-length limit, in a critical
            // extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            string path = Path.Combine(folder, name + "-ca.crt");
            File.WriteAllText(path, certificate.ExportCertificatePem());
            return (path, certificate);
        }
    }
}
