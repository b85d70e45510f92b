// Stand-in for the Unity Transport package: UnityTransport holds its connection data and TLS secrets (the TCP carrier is a later issue).
namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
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

        public override ulong GetCurrentRtt(ulong clientId) => 0;
    }
}
