/*
 * Drives the custom formatter sinks end to end through TestServer: plain and asynchronous calls,
 * response compression in each mode, SerializationBase and DataPacket results, the call context in
 * both directions, remote exceptions and an unreachable server. Response sizes come from the
 * ResponseRecorder placed before the formatter sink, so a response shorter than its payload shows
 * compression took place. Two tests build the sink and the provider directly instead of going
 * through a channel.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;

using Codice.CM.Common;
using Xunit;

namespace Codice.Channels.Tests
{
    public class ChannelTests
    {
        [Fact]
        public void SyncCallReturnsTheResult()
        {
            using (TestServer server = new TestServer())
            {
                Assert.Equal("hello", server.Service.Echo("hello"));
            }
        }

        [Fact]
        public void AsyncCallReturnsTheResult()
        {
            using (TestServer server = new TestServer())
            {
                Func<string, string> echo = server.Service.Echo;
                IAsyncResult result = echo.BeginInvoke("hello", null, null);
                Assert.Equal("hello", echo.EndInvoke(result));
            }
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("sinklevel", true)]
        [InlineData("none", false)]
        [InlineData("objectlevel", false)]
        public void ResponseIsCompressedAtTheSinkOnlyInSinkLevelMode(
            string compression, bool bCompressed)
        {
            // 100000 'x' characters make the response longer than the text unless it is
            // compressed. With no property given, the test expects compression, as in sinklevel.
            string text = new string('x', 100000);
            using (TestServer server = compression == null ?
                new TestServer() : new TestServer("Compression", compression))
            {
                Assert.Equal(text, server.Service.Echo(text));
                Assert.Equal(bCompressed, server.Responses.LastLength < text.Length);
            }
        }

        [Theory]
        [InlineData("sinklevel", "true", true)]
        [InlineData("sinklevel", "false", true)]
        [InlineData("objectlevel", "true", true)]
        [InlineData("objectlevel", "false", true)]
        [InlineData("none", "false", false)]
        public void SerializationBaseResultComesBackWithItsData(
            string compression, string atSink, bool bCompressed)
        {
            // TestResult writes the text as Unicode, about 200000 bytes, so only a compressed
            // response, at the sink or inside the object, falls below 100000.
            string text = new string('y', 100000);
            using (TestServer server = new TestServer(
                "Compression", compression, "SerializationObjectsAtSink", atSink))
            {
                Assert.Equal(text, server.Service.GetResult(text).Text);
                Assert.Equal(bCompressed, server.Responses.LastLength < text.Length);
            }
        }

        [Fact]
        public void DataPacketBytesComeBackCallAfterCall()
        {
            using (TestServer server = new TestServer())
            {
                byte[] large = new byte[200000];
                new Random(1).NextBytes(large);
                byte[] small = { 1, 2, 3 };

                // The first response stays under the data size plus 1000, so the 200000 bytes
                // travel once rather than twice.
                Assert.Equal(large, server.Service.GetData(large).GetBuffer());
                Assert.True(server.Responses.LastLength < large.Length + 1000);
                // A full collection and finalization run between calls; the small and the repeated
                // large calls must still come back intact afterwards.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Equal(small, server.Service.GetData(small).GetBuffer());
                // The small response stays below the large payload's size, so no bytes of the
                // earlier call ride along with it.
                Assert.True(server.Responses.LastLength < large.Length);
                Assert.Equal(large, server.Service.GetData(large).GetBuffer());
            }
        }

        [Fact]
        public void DataPacketOfAResponseSentToTheServerIsReadWhole()
        {
            byte[] bytes = new byte[100000];
            new Random(2).NextBytes(bytes);
            DataPacket packet = new DataPacket();
            packet.InitFromBuffer(bytes);
            // PiecewiseStream returns at most 1000 bytes per read, so the 100000 bytes appended
            // after the formatted message take at least 100 reads to arrive whole.
            PiecewiseStream request = new PiecewiseStream();
            new BinaryFormatter().Serialize(request, new ReturnMessage(packet, null, 0, null, null));
            BinaryWriter writer = new BinaryWriter(request);
            writer.Write(bytes.Length);
            writer.Write(bytes);
            request.Position = 0;

            RequestRecorder next = new RequestRecorder();
            TransportHeaders headers = new TransportHeaders();
            headers[CommonTransportKeys.RequestUri] = "/peer";
            IMessage responseMsg;
            ITransportHeaders responseHeaders;
            Stream responseStream;
            new PlasticBinaryServerFormatterSink(next, new TcpChannel(), false, true).ProcessMessage(
                new ServerChannelSinkStack(), null, headers, request,
                out responseMsg, out responseHeaders, out responseStream);

            // The sink hands the deserialized request to next; its DataPacket must hold every byte
            // written after the message.
            Assert.Equal(bytes, ((DataPacket)((IMethodReturnMessage)next.LastRequest).ReturnValue).GetBuffer());
        }

        [Fact]
        public void BufferPoolMaxLimitsTheBuffersKept()
        {
            // The provider reads BufferPoolMax; with 0, the test expects a released stream buffer
            // never to be handed out again.
            new PlasticBinaryServerFormatterSinkProvider(
                new Hashtable { { "BufferPoolMax", "0" } }, null);

            PlasticStream released = PlasticStream.CreateNew();
            released.ReleaseBuffer();
            Assert.NotSame(released.GetBuffer(), PlasticStream.CreateNew().GetBuffer());
        }

        [Fact]
        public void CallContextTravelsBothWays()
        {
            using (TestServer server = new TestServer())
            {
                CmCallContext.Set(new NamedContext("client"));
                Assert.Equal("client", server.Service.SwapContext("server"));
                Assert.Equal("server", ((NamedContext)CmCallContext.Get()).Name);
            }
        }

        [Fact]
        public void RemoteExceptionComesBackToTheCaller()
        {
            using (TestServer server = new TestServer())
            {
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(
                    () => server.Service.Fail("refused"));
                Assert.Equal("refused", e.Message);
            }
        }

        [Fact]
        public void CallToAServerThatIsDownNamesTheServer()
        {
            // FreePort yields a port nobody listens on, so the call fails at connect, and the
            // message must name the address it tried.
            int port = TestServer.FreePort();
            TestService service = (TestService)Activator.GetObject(
                typeof(TestService), "tcp://127.0.0.1:" + port + "/down");
            Exception e = Assert.ThrowsAny<Exception>(() => service.Echo("hello"));
            Assert.Contains("127.0.0.1:" + port, e.Message);
        }
    }
}
