/*
 * Invokes queued events on one background thread, in the order Raise added them. Init and Release
 * count users: the first Init starts the thread and the last Release stops it.
 */
using Logger;
using Logger.LoggerClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Roundabout
{
    public static class ThreadedEventRaiser
    {
        private static Thread raiser;
        private static List<ThreadedEvent> events;
        private static AutoResetEvent signal;
        private static volatile int usecount = 0;
        private static volatile bool run;
        private static object usecountLock = new object();

        public static void Init()
        {
            lock (usecountLock)
            {
                // Only the first user creates the thread, queue and signal. Later calls just
                // count.
                if (++usecount == 1)
                {
                    run = true;
                    signal = new AutoResetEvent(false);
                    events = new List<ThreadedEvent>();
                    raiser = new Thread(RaiserProc);
                    raiser.IsBackground = true;
                    raiser.Name = "ThreadedEventRaiser";
                    raiser.Start();
                }
            }
        }

        public static void Release()
        {
            int c;
            lock (usecountLock)
            {
                // An extra Release does nothing, because a count below zero is set back to 0.
                if ((c=--usecount) == 0)
                {
                    run = false;
                    // Wakes the thread so it invokes any events already queued before it sees run
                    // false and exits.
                    signal.Set();
                }
                else if (c<0)
                {
                    usecount = 0;
                }
            }
        }

        public static void Raise(ThreadedEvent e)
        {
            // Locking a null list throws, so Raise before the first Init fails.
            lock (events)
            {
                events.Add(e);
            }
            signal.Set();
        }


        private static void RaiserProc()
        {
            while (run)
            {
                // The 10 ms timeout lets the loop re-check run without a signal. Several Sets
                // before one wait wake the thread only once, but the whole queue is taken, so no
                // event is lost.
                if (signal.WaitOne(10))
                {
                    ThreadedEvent[] pending;
                    lock (events)
                    {
                        // The queue is swapped out under the lock and the events are invoked
                        // outside it, so handlers can call Raise without deadlocking.
                        pending = events.ToArray();
                        events.Clear();
                    }
                    foreach (ThreadedEvent item in pending)
                    {
                        try
                        {
                            item.Invoke();
                        }
                        catch (Exception e)
                        {
                            // Logging instead of rethrowing keeps one failing handler from ending
                            // the thread.
                            Log.LogWarning("Roundabout", "Threaded event invoke exception: "+e.ToString());
                        }
                    }
                }
            }
        }
    }
}
