/*
 * Holds a byte array that a result can carry in one of two ways, chosen by the process-wide
 * CustomChannel switch. With the switch off, GetObjectData stores the bytes inside the formatted
 * message. With it on, it stores null there, and the bytes follow the message as a length and raw
 * data that InitFromReader reads back.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    // bulk bytes of a result: on a custom channel the sinks write them after
    // the formatted message, otherwise they travel inside it
    [Serializable]
    public class DataPacket : ISerializable
    {
        public DataPacket()
        {
        }

        protected DataPacket(SerializationInfo info, StreamingContext context)
        {
            mBuffer = (byte[])info.GetValue("buffer", typeof(byte[]));
        }

        public static bool CustomChannel
        {
            get { return mbCustomChannel; }
            set { mbCustomChannel = value; }
        }

        public void InitFromBuffer(byte[] buffer)
        {
            mBuffer = buffer;
        }

        /// <summary>
        /// ReadBytes keeps reading until it has size bytes or the stream ends, so short reads such
        /// as PiecewiseStream's still yield the whole array.
        /// </summary>
        public void InitFromReader(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            mBuffer = reader.ReadBytes(size);
        }

        public long GetSize()
        {
            return mBuffer == null ? 0 : mBuffer.Length;
        }

        public byte[] GetBuffer()
        {
            return mBuffer;
        }

        public void ReleaseBuffer()
        {
            mBuffer = null;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // With the switch on, the deserialization constructor receives null, so the packet
            // stays empty until InitFromReader fills it.
            info.AddValue("buffer", mbCustomChannel ? null : mBuffer);
        }

        byte[] mBuffer;

        static bool mbCustomChannel = false;
    }
}
