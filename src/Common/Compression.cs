/*
 * Wraps byte buffers in a self-describing deflate format and unwraps them into buffers borrowed
 * from a shared pool. Compress writes the header byte, then the length as four bytes in
 * BitConverter's machine order, then the deflate data. Uncompress reads that length back, skipping
 * the header when asked, and inflates exactly that many bytes.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Codice.CM.Common
{
    // a one byte header tells whether what follows is compressed; the compressed
    // form holds the uncompressed length and then a deflate stream, so it knows
    // where it ends
    public class Compression
    {
        public static BufferPool CompressionPool
        {
            get { return mCompressionPool; }
        }

        public void WriteNoCompressedHeader(Stream stream)
        {
            stream.WriteByte(NO_COMPRESSED);
        }

        public bool CheckHeader(Stream stream)
        {
            return stream.ReadByte() == COMPRESSED;
        }

        public byte[] Compress(byte[] buffer, long length)
        {
            MemoryStream result = new MemoryStream();
            result.WriteByte(COMPRESSED);
            result.Write(BitConverter.GetBytes((int)length), 0, 4);

            // The stream is left open because disposing the deflater flushes its last block into
            // result, which must still be readable for ToArray.
            using (DeflateStream deflate = new DeflateStream(
                result, CompressionMode.Compress, true))
            {
                deflate.Write(buffer, 0, (int)length);
            }

            return result.ToArray();
        }

        // returns true when decompressed is a CompressionPool buffer
        public bool Uncompress(
            byte[] data, int length, bool bWithHeader,
            out byte[] decompressed, out int decompressedLen)
        {
            // For the Compress output of a 10-byte input, the length sits at offsets 1 to 4 and
            // the deflate data starts at offset 5.
            int start = bWithHeader ? 1 : 0;
            decompressedLen = BitConverter.ToInt32(data, start);
            start += 4;

            bool bPooled = true;
            decompressed = mCompressionPool.GetBuffer();
            // The pool's arrays are 4 MiB; a longer payload gets its own exact-size array, and the
            // pooled one goes straight back.
            if (decompressed.Length < decompressedLen)
            {
                mCompressionPool.ReleaseBuffer(decompressed);
                bPooled = false;
                decompressed = new byte[decompressedLen];
            }

            using (DeflateStream deflate = new DeflateStream(
                new MemoryStream(data, start, Math.Min(length, data.Length) - start),
                CompressionMode.Decompress))
            {
                int read = 0;
                while (read < decompressedLen)
                {
                    int readBytes = deflate.Read(
                        decompressed, read, decompressedLen - read);
                    // A read that returns nothing before the announced length means the input
                    // ended early.
                    if (readBytes == 0)
                        throw new InvalidDataException("Compressed data is truncated");
                    read += readBytes;
                }
            }

            return bPooled;
        }

        const byte NO_COMPRESSED = 0;
        const byte COMPRESSED = 1;

        static BufferPool mCompressionPool = new BufferPool("Compression", 0, 10);
    }
}
