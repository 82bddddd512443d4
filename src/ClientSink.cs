/*
 * Client-side .NET Remoting formatter sink. It turns a method call message into a binary request,
 * hands it to the channel sink after its own next sink, and rebuilds the reply message from the
 * response stream. Both the synchronous and asynchronous paths copy the thread's CmCallContext
 * into the message before serializing it, and clear that slot again if sending fails. Responses go
 * through ProcessResponse. When the compressor recognises a header, ProcessResponse decompresses
 * first. It then deserializes the method response, reads any DataPacket or SerializationBase
 * payload that follows it in the same stream, and finally restores the reply's call context onto
 * the current thread. Each instance keeps its own formatter and compressor.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Channels
{
    /// <summary>
    /// Implements IClientFormatterSink, so it acts as a message sink that receives IMessage calls
    /// and as a channel sink that receives responses.
    /// </summary>
    public class ClientSink :
        IClientFormatterSink
    {
        public ClientSink(
            IClientChannelSink nextSink)
        {
            // Stored as given. The request paths forward to its NextChannelSink rather than to
            // this sink, while NextChannelSink below reports it unchanged.
            mNextInChain = nextSink;
        }

        #region IClientChannelSink implementation

        public IClientChannelSink NextChannelSink
        {
            get { return mNextInChain; }
        }

        public IMessageSink NextSink
        {
            // Yields null when the next channel sink does not also implement IMessageSink.
            get { return mNextInChain as IMessageSink; }
        }

        public IDictionary Properties
        {
            // No sink properties are exposed, and callers get null rather than an empty
            // dictionary.
            get { return null; }
        }

        public void AsyncProcessRequest(
            IClientChannelSinkStack sinkStack,
            IMessage msg, ITransportHeaders headers,
            Stream stream)
        {
            // Requests enter through the IMessageSink methods further down, so a channel-level
            // request arriving here is refused.
            throw new NotSupportedException(
                "BinaryClientFormatterSink must be the first sink in the " +
                "IClientChannelSink chain");
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            // Refused, as is ProcessMessage below. This sink builds request streams itself inside
            // its message-sink methods.
            throw new NotSupportedException();
        }

        public void ProcessMessage(
            IMessage msg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IMessageSink implementation

        /// <summary>
        /// Asynchronous call path. It builds the request headers, serializes msg and pushes this
        /// sink with msg as state, so AsyncProcessResponse later receives the original call to
        /// deserialize against. It returns null, so the caller gets no IMessageCtrl.
        /// </summary>
        public IMessageCtrl AsyncProcessMessage(
            IMessage msg, IMessageSink replySink)
        {
            // serialize the method call using the formatter,
            // then store the output stream for processing later
            ITransportHeaders headers = new TransportHeaders();
            headers[CommonTransportKeys.RequestUri] =
                ((IMethodCallMessage)msg).Uri;
            headers[CommonTransportKeys.ContentType] = "application/octet-stream";

            // The transport may supply its own stream. When it returns null, the message is
            // buffered in a new MemoryStream instead.
            Stream requestStream = mNextInChain.NextChannelSink.GetRequestStream(
                msg, headers);
            if (requestStream == null)
                requestStream = new MemoryStream();

            // serialize message
            PlasticBinaryServerFormatterSink.SetCallContextOnMsg(msg);
            // Serializing after SetCallContextOnMsg means the current CmCallContext travels inside
            // the request.
            mFormatter.Serialize(requestStream, msg);

            // Only a buffered stream is rewound. A transport-supplied stream is left where writing
            // ended.
            if (requestStream is MemoryStream)
                requestStream.Position = 0; // reset the output stream
            try
            {
                ClientChannelSinkStack sinkStack = 
                    new ClientChannelSinkStack(replySink);

                sinkStack.Push(this, msg);

                // forward to next sink in chain
                mNextInChain.NextChannelSink.AsyncProcessRequest(
                    sinkStack, msg, headers, requestStream);
            }
            catch
            {
                // If sending fails, the cmcontext slot is emptied again before the exception
                // propagates.
                PlasticBinaryServerFormatterSink.ClearMsgCallContext(msg);

                throw;
            }

            return null;
        }

        #endregion

        #region IClientChannelSink implementation

        public void AsyncProcessResponse(
            IClientResponseChannelSinkStack sinkStack,
            object state,
            ITransportHeaders headers, Stream stream)
        {
            // state is the msg pushed in AsyncProcessMessage, which supplies the call message the
            // response is read against.
            IMessage replyMsg = ProcessResponse(
                stream, (IMethodCallMessage)state);

            sinkStack.DispatchReplyMessage(replyMsg);
        }

        // originally from .NET Framework System.Runtime.Remoting.Channels.BinaryClientFormatterSink
        // and then modified to add elapsed time logging, preserve current thread call context and return messages from underlying transport
        // in case of error
        public IMessage SyncProcessMessage(IMessage msg)
        {
            // Synchronous path. Any failure, including one while reading the response, comes back
            // as a ReturnMessage rather than being thrown, so callers must check the message for
            // an exception.
            try
            {
                // TickCount counts milliseconds. The difference logged below is the call's elapsed
                // time.
                int processStartTick = Environment.TickCount;
                ITransportHeaders requestHeaders = new TransportHeaders();
                // serialize the method call using the formatter,
                // then store the output stream for processing later

                requestHeaders[CommonTransportKeys.RequestUri] =
                    ((IMethodCallMessage)msg).Uri;
                requestHeaders[CommonTransportKeys.ContentType] = "application/octet-stream";

                // Unlike the async path, the request is always buffered in memory, so the rewind
                // below always applies.
                Stream requestStream = new MemoryStream();

                PlasticBinaryServerFormatterSink.SetCallContextOnMsg(msg);
                mFormatter.Serialize(requestStream, msg);

                if (requestStream is MemoryStream) 
                    requestStream.Position = 0;
                
                ITransportHeaders responseHeaders;
                Stream responseStream;
                try
                {
                    mNextInChain.NextChannelSink.ProcessMessage(
                        msg, requestHeaders, requestStream,
                        out responseHeaders, out responseStream);
                }
                catch
                {
                    // The call context is cleared only when the transport itself fails.
                    PlasticBinaryServerFormatterSink.ClearMsgCallContext(msg);

                    throw;
                }

                // Response parsing runs outside the inner catch, so its failures reach only the
                // outer handler, which adds the server name to them.
                IMessage retMsg = ProcessResponse(
                    responseStream, (IMethodCallMessage)msg);

                // Logs, separated by pipes, the method name, elapsed milliseconds, the thread hash
                // code and the current managed heap size.
                mCallLog.DebugFormat("| {0} | proc {1} | {2} | {3}",
                    ((IMethodCallMessage)msg).MethodName,
                    Environment.TickCount - processStartTick,
                    Thread.CurrentThread.GetHashCode(),
                    GC.GetTotalMemory(false));

                return retMsg;
            }
            catch (Exception e) { 
                if (msg != null)
                {
                    IMethodCallMessage callMsg = 
                        msg as IMethodCallMessage;
                    if (callMsg != null) {
                        e = new Exception(e.Message + ": " + GetServer(callMsg.Uri), e);
                    }
                }
                return new ReturnMessage(e, (IMethodCallMessage)msg);                
            }
        }

        string GetServer(string Uri) {
            int start = Uri.IndexOf("://") + 3;
            int end = Uri.IndexOf("/",start);

            // When no '/' follows, end is -1 and Substring throws, so the whole URI is returned
            // instead.
            try {
                return Uri.Substring(start, end - start);
            } catch (Exception) {
                return Uri;
            }
        }
        #endregion

        #region Private implementation
        /// <summary>
        /// Reads a reply in the order the server sink writes it: formatter output, then an
        /// int32-length DataPacket payload or SerializationBase data. The streams are closed only
        /// after all of it has been consumed.
        /// </summary>
        IMessage ProcessResponse(Stream responseStream, IMethodCallMessage msg)
        {
            Stream origResponseStream = responseStream;

            byte[] decompressed = null;
            int decompressedLen = 0;
            bool bDecompressed = false;

            // A compressed reply is first expanded into a byte array and then read through a
            // MemoryStream over its used length.
            if (mCompressor.CheckHeader(responseStream))
            {
                bDecompressed = Decompress(responseStream, out decompressed, out decompressedLen);
                responseStream = new MemoryStream(decompressed, 0, decompressedLen);
            }

            // Simple assembly style lets reply types bind without requiring an exact match of the
            // assembly used for serialization.
            mFormatter.AssemblyFormat =
                System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

            IMessage retMsg = null;

            try
            {
                retMsg = (IMessage)
                    mFormatter.DeserializeMethodResponse(
                    responseStream, null, msg);

                if (retMsg is IMethodReturnMessage)
                {
                    IMethodReturnMessage methodRetMsg =
                        retMsg as IMethodReturnMessage;

                    // The DataPacket bytes sit in the stream right after the serialized reply, so
                    // they can only be read once the formatter has finished.
                    if (methodRetMsg.ReturnValue is DataPacket)
                    {
                        BinaryReader reader = new BinaryReader(responseStream);
                        (methodRetMsg.ReturnValue as DataPacket).
                            InitFromReader(reader);
                    }

                    if (methodRetMsg.ReturnValue is SerializationBase)
                    {
                        // The Unicode encoding matches the writer the server sink uses for
                        // SerializationBase data. CanRead decides whether any such data follows.
                        BinaryReader reader = new BinaryReader(responseStream,
                            System.Text.Encoding.Unicode);
                        if (SerializationBase.CanRead(reader))
                            (methodRetMsg.ReturnValue as SerializationBase).Deserialize(reader);
                    }
                }
            }
            finally
            {
                // release decompression buffer
                if (bDecompressed)
                    Compression.CompressionPool.ReleaseBuffer(decompressed);

                // close and dispose the streams
                origResponseStream.Close();
                // When a decompressed copy was read, that stream is closed as well. The original
                // stream is always closed.
                if (origResponseStream != responseStream)
                    responseStream.Close();
            }

            // Moves the reply's cmcontext onto the current thread and clears it from the message.
            PlasticBinaryServerFormatterSink.SetCallContextFromMsg(retMsg);
            return retMsg;
        }

        /// <summary>
        /// Reads the whole compressed response into a buffer and passes it to the compressor. The
        /// return value, decompressed and decompressedLen are whatever Uncompress produces.
        /// </summary>
        bool Decompress(Stream stream, out byte[] decompressed, out int decompressedLen)
        {
            if (stream is MemoryStream)
            {
                byte[] buffer = Compression.CompressionPool.GetBuffer();
                bool bOwnBuffer = true;
                // A pooled buffer that is too small goes straight back to the pool, and an
                // exact-size array is used instead. For example, a 5000-byte response gets a new
                // byte[5000], which is never returned to the pool.
                if (buffer.Length < stream.Length)
                {
                    Compression.CompressionPool.ReleaseBuffer(buffer);
                    bOwnBuffer = false;
                    buffer = new byte[stream.Length];
                }

                try
                {
                    int dataLen = (int)stream.Length;
                    stream.Read(buffer, 0, dataLen);
                    return mCompressor.Uncompress(
                        buffer, dataLen, false, out decompressed, out decompressedLen);
                }
                finally
                {
                    // Only a pooled buffer is released, and it is released whether or not
                    // Uncompress succeeds.
                    if (bOwnBuffer)
                        Compression.CompressionPool.ReleaseBuffer(buffer);
                }
            }
            else
            {
                // Non-memory streams are copied in 1024-byte chunks until Read returns 0. For
                // example, 2500 bytes arrive as 1024, 1024 and 452, giving totalBytes 2500.
                MemoryStream decompressData = new MemoryStream();
                byte[] chunk = new byte[1024];
                int readBytes;
                int totalBytes = 0;
                
                while ((readBytes = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    decompressData.Write(chunk, 0, readBytes);
                    totalBytes += readBytes;
                }
                // GetBuffer may be longer than the data written, so totalBytes limits what the
                // compressor reads.
                bool res = mCompressor.Uncompress(
                    decompressData.GetBuffer(), totalBytes, false, out decompressed, out decompressedLen);
                decompressData.Close();
                decompressData = null;
                return res;
            }
        }

        /// <summary>
        /// Sink given at construction. Requests are sent to its NextChannelSink.
        /// </summary>
        IClientChannelSink mNextInChain;

        log4net.ILog mCallLog = 
            log4net.LogManager.GetLogger("ClientSink");

        /// <summary>
        /// Per-instance formatter, used both to serialize requests and to deserialize responses.
        /// </summary>
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter
         mFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

        Compression mCompressor = new Compression();
        #endregion
    }
}
