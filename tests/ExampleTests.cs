/*
 * Starts Example.exe under mono as separate processes and compares their standard output with the
 * expected text, both for the remoting client and server and for the tls command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Xunit;

namespace Codice.Channels.Tests
{
    // runs the example as its README does, under mono
    public class ExampleTests
    {
        [Fact]
        public void ClientCallsTheServerBothConfiguredFromTheirFiles()
        {
            int port = TestServer.FreePort();
            using (Process server = Start("server " + port))
            {
                try
                {
                    // The server prints its listening line only after configuring remoting, so
                    // reading that line waits until calls can be served.
                    server.StandardOutput.ReadLine();
                    // Greet rejects the empty second word, so its only line is the error, and its
                    // Pack and Count calls never run.
                    Assert.Equal(
                        "hello alpha, your call context arrived\n" +
                        "packet: alpha\n" +
                        "result: 5 letters\n" +
                        "error: the word is empty\n",
                        Run("client tcp://localhost:" + port + "/words alpha \"\""));
                }
                finally
                {
                    // The server sleeps forever, so it must be killed.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void TlsCommandPrintsTheCertificateVerdict()
        {
            string store = "test" + Guid.NewGuid().ToString("N");
            X509Certificate2 certificate = CheckCertificateTests.MakeCertificate("localhost");

            // The store is new and empty, and the first localhost certificate is expected to be
            // accepted.
            Assert.True(CheckCertificateTests.Serve(certificate,
                port => Run("tls localhost " + port + " " + store) == "certificate accepted\n"));
        }

        static Process Start(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        static string Run(string arguments)
        {
            using (Process process = Start(arguments))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
