using System;

namespace Roundabout
{
    /// <summary>
    /// An event call, with its arguments, that ThreadedEventRaiser makes on its own thread
    /// </summary>
    public class ThreadedEvent
    {
        private Delegate mDelegate;
        private object[] mArgs;

        public ThreadedEvent(Delegate aDelegate, params object[] aArgs)
        {
            mDelegate = aDelegate;
            mArgs = aArgs;
        }

        public void Invoke()
        {
            mDelegate.DynamicInvoke(mArgs);
        }
    }
}
