/*
 * Hands out 4 MiB byte arrays, reusing released ones and keeping at most a set number idle. The
 * stack is the shared state, and GetBuffer, ReleaseBuffer and SetLimit all take its lock.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    // a named pool of byte arrays of one size
    public class BufferPool
    {
        public const int BUFFER_SIZE = 4 * 1024 * 1024;

        public BufferPool(string name, int initialBuffers, int maxBuffers)
        {
            mName = name;
            mMaxBuffers = maxBuffers;
            for (int i = 0; i < initialBuffers; i++)
                mFreeBuffers.Push(new byte[BUFFER_SIZE]);
        }

        public void SetLimit(int maxBuffers)
        {
            lock (mFreeBuffers)
            {
                mMaxBuffers = maxBuffers;
            }
        }

        public byte[] GetBuffer()
        {
            lock (mFreeBuffers)
            {
                if (mFreeBuffers.Count > 0)
                    return mFreeBuffers.Pop();
            }

            // An empty pool never blocks or fails: it allocates a fresh array outside the lock,
            // which the caller may later release into the pool.
            mLog.DebugFormat("{0} pool: new buffer", mName);
            return new byte[BUFFER_SIZE];
        }

        public void ReleaseBuffer(byte[] buffer)
        {
            lock (mFreeBuffers)
            {
                // At the limit the buffer is simply dropped; with a limit of 0 nothing is kept.
                if (mFreeBuffers.Count < mMaxBuffers)
                    mFreeBuffers.Push(buffer);
            }
        }

        string mName;

        int mMaxBuffers;

        Stack<byte[]> mFreeBuffers = new Stack<byte[]>();

        static log4net.ILog mLog = log4net.LogManager.GetLogger("Channel");
    }
}
