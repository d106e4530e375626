/*
 * Holds a pair of wait handles for a worker loop: an auto-reset handle for new work and a
 * manual-reset handle for exit. EventArray puts them at index 0 and 1, so WaitHandle.WaitAny
 * returns 0 for new work and 1 for exit.
 */
using System.Threading;

namespace AlbeRo.Viper.LxEvents
{
    public class SyncEvents
    {
        public SyncEvents()
        {
            // Auto-reset releases one waiter and then clears itself, while the exit handle stays
            // set once signalled so every waiter sees it.
            this.newEvent = new AutoResetEvent(false);
            this.exitEvent = new ManualResetEvent(false);
            this.eventArray = new WaitHandle[2];
            this.eventArray[0] = this.newEvent;
            this.eventArray[1] = this.exitEvent;
        }

        public EventWaitHandle NewEventHandle
        {
            get { return this.newEvent; }
        }

        public EventWaitHandle ExitThreadHandle
        {
            get { return this.exitEvent; }
        }

        public WaitHandle[] EventArray
        {
            get { return this.eventArray; }
        }

        private EventWaitHandle newEvent;
        private EventWaitHandle exitEvent;
        private WaitHandle[] eventArray;
    }
}
