/*
 * Checks how ReusableTcpClient judges server certificates against a per-user store. Self-signed
 * certificates are served on a loopback port, and the test records whether the client's handshake
 * succeeds. Serve and MakeCertificate are also used by the example's tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Xunit;

namespace Codice.Channels.Tests
{
    public class CheckCertificateTests
    {
        [Fact]
        public void ServerCertificateIsJudgedAgainstTheStore()
        {
            // A fresh store name keeps certificates stored by earlier runs out of this test.
            string store = "test" + Guid.NewGuid().ToString("N");
            Func<int, bool> connect = port =>
            {
                using (ReusableTcpClient client = new ReusableTcpClient("localhost", port))
                {
                    try
                    {
                        client.GetSslStream(store).Dispose();
                        return true;
                    }
                    catch (AuthenticationException)
                    {
                        return false;
                    }
                }
            };
            X509Certificate2 first = MakeCertificate("localhost");

            // The order matters: a certificate for another host is refused, and the first
            // localhost one is accepted and becomes the store's single entry. It is accepted
            // again, and a different localhost certificate is then refused.
            Assert.False(Serve(MakeCertificate("otherhost"), connect));
            Assert.True(Serve(first, connect));
            Assert.Equal(first.Thumbprint, Stored(store).Thumbprint);
            Assert.True(Serve(first, connect));
            Assert.False(Serve(MakeCertificate("localhost"), connect));
        }

        // serves one TLS connection on 127.0.0.1 with the certificate while connect(port) runs
        internal static bool Serve(X509Certificate2 certificate, Func<int, bool> connect)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for
            // connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream stream = new SslStream(client.GetStream()))
                {
                    // A client that refuses the certificate drops the connection mid-handshake;
                    // the IOException this raises here is ignored so the thread ends quietly.
                    try
                    {
                        stream.AuthenticateAsServer(certificate);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            server.Start();

            try
            {
                return connect(((IPEndPoint)listener.LocalEndpoint).Port);
            }
            finally
            {
                // Joining first lets the server side finish its handshake before the listener
                // closes; connect's result is returned only after that.
                server.Join();
                listener.Stop();
            }
        }

        static X509Certificate2 Stored(string name)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Assert.Single fails unless the store holds exactly one certificate.
            X509Certificate2 certificate = Assert.Single(store.Certificates.Cast<X509Certificate2>());
            store.Close();
            return certificate;
        }

        // a self-signed certificate for the host, made by openssl in a form Mono reads
        internal static X509Certificate2 MakeCertificate(string host)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The subject CN is the host name and the certificate stays valid for two days; -nodes
            // leaves the key unencrypted for the export step.
            Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + host +
                " -keyout key.pem -out cert.pem", dir);
            Run("pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test" +
                " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
            X509Certificate2 certificate = new X509Certificate2(
                Path.Combine(dir, "cert.pfx"), "test");
            // The certificate and its key are already loaded from the .pfx, so the working files
            // can be removed.
            Directory.Delete(dir, true);
            return certificate;
        }

        static void Run(string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            // openssl's error output becomes the assertion message when it exits non-zero.
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
        }
    }
}
