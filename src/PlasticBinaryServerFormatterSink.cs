/*
 * Server-side binary formatter sink for .NET Remoting, together with its provider and the streams
 * it writes replies into. DoProcessMessage deserializes an octet-stream request, restores the
 * sender's CmCallContext on the thread and passes the call to the next sink. ProcessResponse then
 * serializes the reply, appends any DataPacket bytes or SerializationBase data, and optionally
 * compresses the result. The provider turns channel properties into process-wide serialization
 * flags and per-sink compress and serialize switches, and builds one sink for each channel. The
 * formatter and compressor are static, so all sink instances share them, and PlasticStream draws
 * its fixed buffers from a static pool.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Threading;

using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Channels
{
    // adds minor optimizations to BinaryServerFormatterSink
    public class PlasticBinaryServerFormatterSink :
        IServerChannelSink
    {
        /// <summary>
        /// bCompress and bSerialize come from the provider. They decide whether replies are
        /// compressed and whether SerializationBase return values are appended after the message.
        /// </summary>
        public PlasticBinaryServerFormatterSink(
            IServerChannelSink nextSink, IChannelReceiver receiver,
            bool bCompress, bool bSerialize)
        {
            mNextSink = nextSink;
            mReceiver = receiver;
            mbCompress = bCompress;
            mbSerialize = bSerialize;
        }

        #region IChannelSinkBase implementation

        public IServerChannelSink NextChannelSink
        {
            get { return mNextSink; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        #endregion

        #region IServerChannelSink implementation

        /// <summary>
        /// Serializes msg into the stream from the sink stack, or into the passed-in stream, or
        /// into a new MemoryStream, and hands it back down the stack. Unlike ProcessResponse, it
        /// writes no compression header and appends no payload.
        /// </summary>
        public void AsyncProcessResponse(
            IServerResponseChannelSinkStack sinkStack,
            object state,
            IMessage msg,
            ITransportHeaders headers,
            Stream stream)
        {
            ITransportHeaders responseHeaders = new TransportHeaders();
            Stream responseStream;
            if (sinkStack != null)
                responseStream = sinkStack.GetResponseStream(
                    msg, responseHeaders);
            else
                responseStream = stream;
            if (responseStream == null)
                responseStream = new MemoryStream();

            mFormatter.Serialize(responseStream, msg);

            if (responseStream is MemoryStream) responseStream.Position = 0;
            sinkStack.AsyncProcessResponse(
                msg, responseHeaders, responseStream);
        }

        public Stream GetResponseStream(
            IServerResponseChannelSinkStack sinkStack,
            object state, IMessage msg, ITransportHeaders headers)
        {
            // Returning null tells callers this sink supplies no response stream, so they create
            // their own.
            return null;
        }

        public ServerProcessing ProcessMessage(
            IServerChannelSinkStack sinkStack,
            IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            string methodName;
            // The method name produced by DoProcessMessage is dropped here.
            return DoProcessMessage(sinkStack, requestMsg, 
                requestHeaders, requestStream,
                out responseMsg, out responseHeaders, out responseStream, out methodName);
        }

        /// <summary>
        /// Returns the reply's method name through methodName. It stays empty unless the reply was
        /// a ReturnMessage.
        /// </summary>
        internal ServerProcessing DoProcessMessage(
            IServerChannelSinkStack sinkStack, IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg,
            out ITransportHeaders responseHeaders, out Stream responseStream,
            out string methodName)
        {
            methodName = String.Empty;
            // A message that is already deserialized needs no formatting and is passed straight
            // on.
            if (requestMsg != null)
                return mNextSink.ProcessMessage(
                    sinkStack, requestMsg, requestHeaders, requestStream,
                    out responseMsg, out responseHeaders, out responseStream);

            string contentType = requestHeaders[CommonTransportKeys.ContentType] as string;
            // Requests with another content type go to the next sink first. If that sink throws,
            // the error is logged and the request falls through to binary handling below. A
            // missing content type goes straight to binary handling.
            if (contentType != null && contentType != "application/octet-stream")
            {
                try
                {
                    return mNextSink.ProcessMessage(
                        sinkStack, requestMsg, requestHeaders, requestStream,
                        out responseMsg, out responseHeaders, out responseStream);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("{0} {1}", ex.Message, ex.StackTrace);
                }
            }

            // Pushed with null state, and popped again before each normal return below.
            sinkStack.Push(this, null);
            ServerProcessing processing = ProcessRequest(sinkStack, requestMsg,
                requestHeaders, requestStream,
                out responseMsg, out responseHeaders, out responseStream);
            // Any result other than Complete, such as Async or OneWay, returns here without a
            // response being serialized.
            if (processing != ServerProcessing.Complete)
            {
                sinkStack.Pop(this);
                return processing;
            }

            // retry cycle is really questionable, but leave it for our purposes
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Allows up to three attempts. After a failure, the reply is replaced by a
                // ReturnMessage carrying that exception, so the next attempt serializes the error
                // instead. A failure on the third attempt is rethrown.
                try
                {
                    ProcessResponse(sinkStack, responseMsg,
                        out responseHeaders, out responseStream, out methodName);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("{0} {1}", ex.Message, ex.StackTrace);
                    if (attempt == 2)
                    {
                        throw ex;
                    }

                    responseMsg = new ReturnMessage(ex, (IMethodCallMessage)requestMsg);
                    continue;
                }

                break;
            }

            sinkStack.Pop(this);
            return processing;
        }

        ServerProcessing ProcessRequest(
            IServerChannelSinkStack sinkStack, IMessage requestMsg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            try
            {
                // Parse extracts the object URI. When the receiver yields none, the full request
                // URI is used.
                string requestUri = (string)requestHeaders[CommonTransportKeys.RequestUri];
                string objectUri;
                mReceiver.Parse(requestUri, out objectUri);
                if (objectUri == null)
                    objectUri = requestUri;

                // The handler returns objectUri whatever the headers, which gives the deserialized
                // call its target URI.
                MethodCallHeaderHandler headerHandler = new MethodCallHeaderHandler(objectUri);
                requestMsg = (IMessage)mFormatter.Deserialize(
                    requestStream, new HeaderHandler(headerHandler.HandleHeaders));

                if (requestMsg is MethodCall)
                {
                    // Every column except the method name and thread hash code is a fixed zero.
                    mCallLog.DebugFormat("|0\t|0\t|0\t|0\t| proc 0 \t| {0} | 0 | {1} | 0",
                        ((MethodCall)requestMsg).MethodName,
                        Thread.CurrentThread.GetHashCode());
                }

                // Any payload after the formatter data is read here, while the stream is still
                // positioned after the message. This is why the next sink receives a null stream.
                ProcessMethodResponse(requestMsg, requestStream);
                // The caller's CmCallContext becomes the current thread's context before the call
                // is dispatched.
                SetCallContextFromMsg(requestMsg);

                return mNextSink.ProcessMessage(
                    sinkStack, requestMsg, requestHeaders, null,
                    out responseMsg, out responseHeaders, out responseStream);
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a Complete reply that carries the
                // exception, so it is serialized back to the client rather than thrown.
                mLog.ErrorFormat("{0} {1}", ex.Message, ex.StackTrace);
                responseMsg = new ReturnMessage(ex, (IMethodCallMessage)requestMsg);
                responseHeaders = null;
                responseStream = null;
                return ServerProcessing.Complete;
            }
        }

        // pass call context from P2P message to current thread
        internal static void SetCallContextFromMsg(IMessage msg)
        {
            // __CallContext is the message property that holds the LogicalCallContext. Messages
            // without one are left untouched.
            LogicalCallContext callCtx = msg.Properties["__CallContext"] as LogicalCallContext;
            if (callCtx == null)
                return;

            try
            {
                CmCallContext cmContext = callCtx.GetData("cmcontext") as CmCallContext;
                if (cmContext == null)
                    return;
                CmCallContext.Set(cmContext);
            }
            finally
            {
                // The slot is cleared even when it held no CmCallContext, so the context does not
                // stay attached to the message.
                callCtx.SetData("cmcontext", null);
            }
        }

        internal static void SetCallContextOnMsg(IMessage msg)
        {
            LogicalCallContext callCtx = msg.Properties["__CallContext"] as LogicalCallContext;
            if (callCtx == null)
                return;
            // Stores the current thread's CmCallContext under cmcontext. The client sink does this
            // before sending a request, and ProcessResponse does it before serializing a reply.
            callCtx.SetData("cmcontext", CmCallContext.Get());
        }

        internal static void ClearMsgCallContext(IMessage msg)
        {
            LogicalCallContext callCtx = msg.Properties["__CallContext"] as LogicalCallContext;
            if (callCtx == null)
                return;
            // Called by the client sink when sending fails, so the message no longer carries the
            // context.
            callCtx.SetData("cmcontext", null);
        }

        /// <summary>
        /// Writes the reply in this order: an optional no-compression header, the formatter output,
        /// the DataPacket length and bytes, the SerializationBase data, and finally optional
        /// compression of everything written. The client sink reads it back in the same order.
        /// </summary>
        void ProcessResponse(
            IServerChannelSinkStack sinkStack,
            IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream, out string methodName)
        {
            methodName = String.Empty;

            // The called components can affect this headers by accessing the CallContext property.
            // The headers will then be written in the response.
            responseStream = null;
            responseHeaders = new TransportHeaders();
            if (sinkStack != null)
                responseStream = sinkStack.GetResponseStream(
                responseMsg, responseHeaders);

            // the serialization part leaves some work to do within transport sink
            // ( setting response content type for metadata )
            // so here we need to guess whether response is really dynamic method
            // and put some flags in the stream header
            bool bDynamicMethod = false;
            bool bException = false;

            ReturnMessage responseMessage = null;

            // make sure new context takes place before serialization
            SetCallContextOnMsg(responseMsg);
            
            if (responseMsg is ReturnMessage)
            {
                responseMessage = responseMsg as ReturnMessage;
                // A DataPacket return value marks a dynamic method, whose raw bytes are appended
                // after the message.
                bDynamicMethod = responseMessage.ReturnValue is DataPacket;
                bException = responseMessage.Exception != null;
                methodName = responseMessage.MethodName;
            }

            if (responseStream == null)
            {
                // Dynamic replies use a pooled PlasticStream and others a growable MemoryStream. A
                // stream supplied by the sink stack is used as given.
                if (bDynamicMethod)
                    responseStream = PlasticStream.CreateNew();
                else
                    responseStream = new MemoryStream();
            }

            // Compression applies only when it is enabled and the reply is neither a DataPacket
            // nor an exception. For example, with mbCompress true a normal return is compressed,
            // while an exception reply is written uncompressed.
            bool bCompressed = mbCompress && !bDynamicMethod && !bException;

            // Uncompressed replies begin with the compressor's no-compression header.
            if (!bCompressed)
                mCompressor.WriteNoCompressedHeader(responseStream);

            // the formatter is shared by every call: keep its assembly style
            // for this response until it is written
            lock (mFormatter)
            {
                // Exceptions are written with Simple assembly names and every other reply with
                // Full ones.
                mFormatter.AssemblyFormat = bException ?
                    System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple :
                    System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full;

                mFormatter.Serialize(responseStream, responseMsg);
            }

            if (bDynamicMethod)
            {
                DataPacket dynamicData = (DataPacket)responseMessage.ReturnValue;
                BinaryWriter writer = new BinaryWriter(responseStream);
                // Writes an int32 length followed by that many bytes, which is the layout
                // ProcessMethodResponse and the client sink read back. The packet's buffer is
                // released once it has been copied.
                writer.Write((int)dynamicData.GetSize());
                writer.Write(dynamicData.GetBuffer(), 0,
                    (int)dynamicData.GetSize());
                dynamicData.ReleaseBuffer();
            }

            // SerializationBase return values are appended only when this sink was created with
            // serialization enabled. They use Unicode, as the client reader does.
            if (responseMessage != null && mbSerialize)
            {
                if (responseMessage.ReturnValue is SerializationBase)
                {
                    BinaryWriter writer = new BinaryWriter(
                        responseStream, System.Text.Encoding.Unicode);

                    (responseMessage.ReturnValue as SerializationBase).Serialize(writer);
                }
            }

            // Trims the stream to what was written and rewinds it for the transport.
            if (responseStream is PlasticStream)
            {
                ((PlasticStream)responseStream).CloseWrite();
            }

            if (bCompressed)
            {
                // Compresses the first Position bytes of the buffer, which is everything written,
                // and replaces the out stream with a FixedMemoryStream over the compressed array.
                byte[] compressed = mCompressor.Compress(
                (responseStream as MemoryStream).GetBuffer(), responseStream.Position);
                responseStream = FixedMemoryStream.FromBuffer(compressed);
            }
        }

        /// <summary>
        /// Reads from the request stream, after the formatter data, a DataPacket as int32 length
        /// plus bytes and any SerializationBase data, mirroring what ProcessResponse appends.
        /// Messages that are not a MethodResponse are ignored.
        /// </summary>
        void ProcessMethodResponse(IMessage msg, Stream stream)
        {
            if (!(msg is MethodResponse))
                return;

            MethodResponse methodResponse = msg as MethodResponse;

            if (methodResponse.ReturnValue is DataPacket)
            {
                BinaryReader reader = new BinaryReader(stream);
                int size = reader.ReadInt32();
                byte[] fileContents = reader.ReadBytes(size);
                (methodResponse.ReturnValue as DataPacket).InitFromBuffer(fileContents);
            }

            if (methodResponse.ReturnValue is SerializationBase)
            {
                BinaryReader reader = new BinaryReader(stream);
                (methodResponse.ReturnValue as SerializationBase).Deserialize(reader);
            }
        }
        #endregion

        IServerChannelSink mNextSink;

        IChannelReceiver mReceiver;

        /// <summary>
        /// Both flags are always overwritten by the only constructor.
        /// </summary>
        bool mbCompress = false;

        bool mbSerialize = true;

        static log4net.ILog mLog = 
            log4net.LogManager.GetLogger("Channel");

        static log4net.ILog mCallLog = 
            log4net.LogManager.GetLogger("ChannelCall");

        /// <summary>
        /// One formatter serves all sink instances. Changes to its AssemblyFormat in
        /// ProcessResponse are made while holding a lock on it.
        /// </summary>
        static BinaryFormatter mFormatter = CreateFormatter();

        static BinaryFormatter CreateFormatter()
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // The Low filter level limits deserialization to the basic remoting type set.
            formatter.FilterLevel =
                System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
            return formatter;
        }

        static Compression mCompressor = new Compression();
    }

    /// <summary>
    /// A MemoryStream over a pooled fixed-size array. It cannot grow past that array, and its
    /// buffer returns to the pool through ReleaseBuffer or the finalizer.
    /// </summary>
    internal class PlasticStream : MemoryStream
    {
        internal static void SetBufferPoolLimit(int limit)
        {
            mBufferPool.SetLimit(limit);
        }

        internal static PlasticStream CreateNew()
        {
            byte[] buffer = mBufferPool.GetBuffer();
            return new PlasticStream(buffer);
        }

        PlasticStream(byte[] buffer) : base(buffer)
        {
            mBuffer = buffer;
        }

        // the transport drops the stream once it has sent it
        ~PlasticStream()
        {
            ReleaseBuffer();
        }

        internal void ReleaseBuffer()
        {
            // Suppressing finalization first stops the finalizer from returning the same buffer a
            // second time.
            GC.SuppressFinalize(this);
            mBufferPool.ReleaseBuffer(mBuffer);
        }

        internal void CloseWrite()
        {
            // Position here equals the number of bytes written. For example, after 300 bytes the
            // length becomes 300 and reading starts again at 0.
            mSize = (int)Position;
            SetLength(mSize);
            Position = 0;
        }

        #region MemoryStream override

        /// <summary>
        /// The base MemoryStream refuses GetBuffer on a stream built over a supplied array, so the
        /// pooled array is returned directly.
        /// </summary>
        public override byte[] GetBuffer()
        {
            return mBuffer;
        }

        #endregion

        internal int GetUsedSize()
        {
            // Zero until CloseWrite records the written length.
            return mSize;
        }

        int mSize = 0;

        byte[] mBuffer;

        static BufferPool mBufferPool = new BufferPool("PlasticStream", 0, 10);
    }

    /// <summary>
    /// A non-growable stream over the compressed reply array. It overrides GetBuffer for the same
    /// reason PlasticStream does.
    /// </summary>
    internal class FixedMemoryStream : MemoryStream
    {
        FixedMemoryStream(byte[] buffer) : base(buffer)
        {
            mBuffer = buffer;
        }

        internal static FixedMemoryStream FromBuffer(byte[] buffer)
        {
            return new FixedMemoryStream(buffer);
        }

        #region MemoryStream override

        public override byte[] GetBuffer()
        {
            return mBuffer;
        }

        #endregion

        byte[] mBuffer;
    }

    // adds optional 'serialize at sink' and 'compress at sink'  behavior
    public class PlasticBinaryServerFormatterSinkProvider :
        IServerFormatterSinkProvider,
        IServerChannelSinkProvider
    {
        internal static string[] AllowedProperties = {"includeVersions", "strictBinding", "typeFilterLevel"};

        /// <summary>
        /// Both constructors turn on DataPacket.CustomChannel and
        /// SerializationBase.SinkSerialization. These are static, so the settings apply
        /// process-wide.
        /// </summary>
        public PlasticBinaryServerFormatterSinkProvider()
        {
            DataPacket.CustomChannel = true;
            SerializationBase.SinkSerialization = true;
        }

        public PlasticBinaryServerFormatterSinkProvider(
            IDictionary properties,
            ICollection providerData)
        {
            DataPacket.CustomChannel = true;
            SerializationBase.SinkSerialization = true;

            log4net.ILog log = log4net.LogManager.GetLogger("Channel");

            // Keys are matched case-sensitively. Unrecognised keys and Compression values are
            // ignored, which leaves mbCompress at true.
            foreach (DictionaryEntry entry in properties)
            {
                string key = (string)entry.Key;
                if (key == null)
                    continue;

                switch (key)
                {
                    case "Compression":
                        switch (entry.Value.ToString())
                        {
                            case "none": 
                                SerializationBase.CompressData = false; 
                                mbCompress = false; 
                                log.Info("'none' compression mode set");
                                break;

                            // sinklevel turns on compression of whole replies in this sink and
                            // turns off SerializationBase's own data compression.
                            case "sinklevel": 
                                SerializationBase.CompressData = false; 
                                mbCompress = true;
                                log.Info("'sinklevel' compression mode set. all metadata will be serialized");
                                break;

                            case "objectlevel": 
                                SerializationBase.CompressData = true; 
                                mbCompress = false;
                                log.Info("'objectlevel' compression mode set. only specific objects will be serialized");
                                break;
                        }
                        break;

                    case "SerializationObjectsAtSink" :
                        // bool.Parse throws on anything other than true or false, ignoring case,
                        // so a bad value aborts provider construction.
                        SerializationBase.SinkSerialization = bool.Parse(entry.Value.ToString());
                        mbSerializeAtSink = SerializationBase.SinkSerialization;
                        log.InfoFormat("'SerializationObjectsAtSink' is set to '{0}'. True means SerializationBase descendants are " +
                            " directly written into the response buffer", mbSerializeAtSink);
                        break;

                    case "BufferPoolMax":
                        // int.Parse throws on non-numeric text. The limit applies to the static
                        // PlasticStream pool, so it affects every sink.
                        int bufferPoolMax = int.Parse(entry.Value.ToString());
                        PlasticStream.SetBufferPoolLimit(bufferPoolMax);
                        log.InfoFormat("'BufferPoolMax' is set to '{0}'. It sets the maximum number of available buffers for object data" +
                            " transfers", bufferPoolMax);
                        break;
                }
            }
        }

        #region IServerFormatterSinkProvider implementation

        public IServerChannelSinkProvider Next { get { return next; } set { next = value; } }

        #endregion

        #region IServerChannelSinkProvider implementation

        /// <summary>
        /// Builds the rest of the chain first so the new sink can wrap it. With no next provider,
        /// the sink gets a null next sink.
        /// </summary>
        public IServerChannelSink CreateSink(
            IChannelReceiver channel)
        {
            IServerChannelSink nextSink = null;
            if (next != null)
                nextSink = next.CreateSink(channel);

            return new PlasticBinaryServerFormatterSink(
                nextSink, channel, mbCompress, mbSerializeAtSink);
        }

        /// <summary>
        /// No channel data is published.
        /// </summary>
        public void GetChannelData(
            IChannelDataStore channelData)
        {
        }

        #endregion

        IServerChannelSinkProvider next = null;
        bool mbCompress = true;
        bool mbSerializeAtSink = true;
    }

    /// <summary>
    /// Header handler for BinaryFormatter.Deserialize that ignores the headers and always returns
    /// the object URI it was created with.
    /// </summary>
    internal class MethodCallHeaderHandler
    {
        public MethodCallHeaderHandler(string uri)
        {
            _uri = uri;
        }

        public object HandleHeaders(Header[] headers)
        {
            return _uri;
        }

        private string _uri;
    }
}
