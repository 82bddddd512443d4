/*
 * Builds a loopback remoting server whose sink chain is a ResponseRecorder followed by the
 * provider under test, publishes a TestService on it and exposes a client proxy. One client
 * channel, registered once per process, serves every proxy. The two recorders let tests inspect
 * what the formatter sink wrote or passed on, and PiecewiseStream imitates short network reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Codice.Channels.Tests
{
    [Serializable]
    public class TestResult : SerializationBase
    {
        public TestResult(string text)
        {
            Text = text;
        }

        protected TestResult(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The writer uses Unicode, so Text costs two bytes per character after its length prefix.
        /// </summary>
        protected override void WriteData(BinaryWriter writer)
        {
            writer.Write(Text);
        }

        protected override void ReadData(BinaryReader reader)
        {
            Text = reader.ReadString();
        }

        public string Text;
    }

    /// <summary>
    /// Name is a serialized field, so it travels with the context in both directions.
    /// </summary>
    [Serializable]
    public class NamedContext : CmCallContext
    {
        public NamedContext(string name)
        {
            Name = name;
        }

        public string Name;
    }

    public class TestService : MarshalByRefObject
    {
        public string Echo(string text)
        {
            return text;
        }

        public DataPacket GetData(byte[] bytes)
        {
            DataPacket packet = new DataPacket();
            packet.InitFromBuffer(bytes);
            return packet;
        }

        public TestResult GetResult(string text)
        {
            return new TestResult(text);
        }

        public string Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        // returns the caller's context name and leaves another one
        public string SwapContext(string name)
        {
            NamedContext caller = CmCallContext.Get() as NamedContext;
            CmCallContext.Set(new NamedContext(name));
            return caller == null ? null : caller.Name;
        }
    }

    // a tcp server channel on 127.0.0.1 whose chain is the provider made, as the
    // remoting runtime makes it, from the given property names and values
    public class TestServer : IDisposable
    {
        /// <summary>
        /// Runs once per process: every TestServer's proxy uses this one client channel, with the
        /// client sink provider first and the binary formatter after it.
        /// </summary>
        static TestServer()
        {
            IClientChannelSinkProvider provider = new ClientSinkProvider(new Hashtable(), null);
            provider.Next = new BinaryClientFormatterSinkProvider();
            Hashtable properties = new Hashtable();
            properties["name"] = "testclient";
            ChannelServices.RegisterChannel(new TcpClientChannel(properties, provider), false);
        }

        public TestServer(params string[] providerProperties)
        {
            Hashtable properties = new Hashtable();
            // Arguments come in name and value pairs, as in ("Compression", "none"); an odd count
            // reads one past the end and throws.
            for (int i = 0; i < providerProperties.Length; i += 2)
                properties[providerProperties[i]] = providerProperties[i + 1];
            Responses.Next = new PlasticBinaryServerFormatterSinkProvider(properties, null);

            // The counter gives each server a distinct channel name and object URI, because
            // channels registered at the same time need distinct names.
            string name = "testserver" + (++mServers);
            Hashtable channelProperties = new Hashtable();
            channelProperties["name"] = name;
            // Port 0 lets the system pick a port; GetUrlsForUri then reports the actual address
            // for the proxy.
            channelProperties["port"] = 0;
            channelProperties["bindTo"] = "127.0.0.1";
            channelProperties["machineName"] = "127.0.0.1";
            // Responses is the chain's first provider, so every response the formatter sink builds
            // passes back through it.
            mChannel = new TcpServerChannel(channelProperties, Responses);
            ChannelServices.RegisterChannel(mChannel, false);

            RemotingServices.Marshal(mService, name);
            Service = (TestService)Activator.GetObject(
                typeof(TestService), mChannel.GetUrlsForUri(name)[0]);
        }

        public static int FreePort()
        {
            // The port is free when checked, but the listener is closed again, so nothing answers
            // on it afterwards.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Disconnecting the object and unregistering the channel release its URI and port
            // before the next test.
            RemotingServices.Disconnect(mService);
            ChannelServices.UnregisterChannel(mChannel);
        }

        public TestService Service;

        public ResponseRecorder Responses = new ResponseRecorder();

        TestService mService = new TestService();

        TcpServerChannel mChannel;

        static int mServers;
    }

    // stands between the transport and the formatter sink and keeps the
    // length of the last response the formatter sink wrote
    public class ResponseRecorder : IServerChannelSinkProvider, IServerChannelSink
    {
        public long LastLength;

        public IServerChannelSinkProvider Next { get; set; }

        /// <summary>
        /// The recorder puts itself at the head of the chain and keeps the sink the next provider
        /// built.
        /// </summary>
        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            mNextSink = Next.CreateSink(channel);
            return this;
        }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public ServerProcessing ProcessMessage(
            IServerChannelSinkStack sinkStack, IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            ServerProcessing processing = mNextSink.ProcessMessage(
                sinkStack, requestMsg, requestHeaders, requestStream,
                out responseMsg, out responseHeaders, out responseStream);
            // The length is taken after the formatter sink returns, so it is the full size of the
            // encoded response.
            LastLength = responseStream.Length;
            return processing;
        }

        public void AsyncProcessResponse(
            IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers, Stream stream)
        {
            // Only the synchronous path is recorded; this sink does not handle asynchronous
            // responses.
            throw new NotSupportedException();
        }

        public Stream GetResponseStream(
            IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return mNextSink; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        IServerChannelSink mNextSink;
    }

    // the last sink of a server chain: keeps the request message it is handed
    public class RequestRecorder : IServerChannelSink
    {
        public IMessage LastRequest;

        public ServerProcessing ProcessMessage(
            IServerChannelSinkStack sinkStack, IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            LastRequest = requestMsg;
            responseMsg = null;
            responseHeaders = null;
            responseStream = null;
            // Answering Async with null outputs leaves no response to build; only the kept request
            // matters to the test.
            return ServerProcessing.Async;
        }

        public void AsyncProcessResponse(
            IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers, Stream stream)
        {
        }

        public Stream GetResponseStream(
            IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return null; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }
    }

    // a network stream's way: a read returns at most 1000 bytes
    public class PiecewiseStream : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            // For example, a 100000-byte request needs at least 100 reads, which exercises code
            // that must loop until it has everything it asked for.
            return base.Read(buffer, offset, Math.Min(count, 1000));
        }
    }
}
