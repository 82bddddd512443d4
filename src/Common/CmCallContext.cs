using System;

namespace Codice.CM.Common
{
    // the context of the current thread's call; the channel sinks carry it
    // to the server and back
    [Serializable]
    public class CmCallContext
    {
        public static CmCallContext Get()
        {
            return mCurrent;
        }

        public static void Set(CmCallContext context)
        {
            mCurrent = context;
        }

        [ThreadStatic]
        static CmCallContext mCurrent;
    }
}
