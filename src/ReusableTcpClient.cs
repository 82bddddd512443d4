/*
 * Opens the connection in the constructor and later layers TLS over it. The server's certificate
 * is accepted or refused by a CheckCertificate built for this client and the named store.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Codice.Channels
{
    // a client connection to a host whose TLS certificate is judged by
    // CheckCertificate against a per-user store
    public class ReusableTcpClient : TcpClient
    {
        public ReusableTcpClient(string host, int port) : base(host, port)
        {
            mHost = host;
        }

        public string Host
        {
            get { return mHost; }
        }

        public SslStream GetSslStream(string storeName)
        {
            SslStream stream = new SslStream(GetStream(), false,
                delegate(object sender, X509Certificate certificate,
                    X509Chain chain, SslPolicyErrors errors)
                {
                    // A checker is made for each validation and always closed; the verdict is
                    // Validate's alone, since the chain and policy errors are not passed to it.
                    CheckCertificate checker = new CheckCertificate(this, storeName);
                    try
                    {
                        return checker.Validate(certificate);
                    }
                    finally
                    {
                        checker.Close();
                    }
                });
            // mHost is the name the server is expected to authenticate as.
            stream.AuthenticateAsClient(mHost);
            return stream;
        }

        string mHost;
    }
}
