/*
 * Gives results two wire forms for the same payload: a blob stored under "data" inside the
 * formatted message, or nothing there and the blob written after the message by Serialize. The
 * blob is a compression flag, an Int32 length and the bytes, which are WriteData's output,
 * optionally passed through Compression.Compress. Both switches are static and shared by the whole
 * process. The compression flag travels with each blob, so the reading side follows whatever was
 * written.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    // base of the results whose data the server sink can write itself, after
    // the formatted message; descendants write and read their own data and
    // keep the deserialization constructor
    [Serializable]
    public abstract class SerializationBase : ISerializable
    {
        protected SerializationBase()
        {
        }

        /// <summary>
        /// A null blob means the data was left out of the message; the object stays unfilled here
        /// until Deserialize reads what follows the message.
        /// </summary>
        protected SerializationBase(SerializationInfo info, StreamingContext context)
        {
            byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
            if (data != null)
                Deserialize(new BinaryReader(new MemoryStream(data), Encoding.Unicode));
        }

        public static bool SinkSerialization
        {
            get { return mbSinkSerialization; }
            set { mbSinkSerialization = value; }
        }

        public static bool CompressData
        {
            get { return mbCompressData; }
            set { mbCompressData = value; }
        }

        // the sink writes nothing after the message when the data went inside it
        public static bool CanRead(BinaryReader reader)
        {
            // For example, a 100-byte message in a 109-byte stream leaves Position at 100, so
            // there are trailing bytes to read.
            return reader.BaseStream.Position < reader.BaseStream.Length;
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            byte[] data = null;
            if (!mbSinkSerialization)
            {
                MemoryStream stream = new MemoryStream();
                Serialize(new BinaryWriter(stream, Encoding.Unicode));
                data = stream.ToArray();
            }
            info.AddValue("data", data);
        }

        public void Serialize(BinaryWriter writer)
        {
            MemoryStream stream = new MemoryStream();
            // Descendants write through a Unicode writer, so a 100000-character string becomes
            // 200000 bytes plus its length prefix before any compression.
            WriteData(new BinaryWriter(stream, Encoding.Unicode));

            bool bCompressed = mbCompressData;
            // Passing GetBuffer with Length gives Compress the written bytes without a copy; the
            // uncompressed path copies them out with ToArray.
            byte[] data = bCompressed ?
                new Compression().Compress(stream.GetBuffer(), stream.Length) :
                stream.ToArray();

            writer.Write(bCompressed);
            writer.Write(data.Length);
            writer.Write(data);
        }

        public void Deserialize(BinaryReader reader)
        {
            bool bCompressed = reader.ReadBoolean();
            byte[] data = reader.ReadBytes(reader.ReadInt32());
            if (!bCompressed)
            {
                ReadData(new BinaryReader(new MemoryStream(data), Encoding.Unicode));
                return;
            }

            byte[] decompressed;
            int decompressedLen;
            bool bPooled = new Compression().Uncompress(
                data, data.Length, true, out decompressed, out decompressedLen);
            try
            {
                ReadData(new BinaryReader(
                    new MemoryStream(decompressed, 0, decompressedLen), Encoding.Unicode));
            }
            finally
            {
                // A pooled buffer goes back to CompressionPool even when ReadData throws; an
                // exact-size one is left to the collector.
                if (bPooled)
                    Compression.CompressionPool.ReleaseBuffer(decompressed);
            }
        }

        protected abstract void WriteData(BinaryWriter writer);

        protected abstract void ReadData(BinaryReader reader);

        static bool mbSinkSerialization = false;

        static bool mbCompressData = false;
    }
}
