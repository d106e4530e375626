/*
 * Checks that EventArray holds NewEventHandle at index 0 and ExitThreadHandle at index 1. Because
 * of this, WaitAny's returned index tells which one was signalled.
 */
using System.Threading;
using Xunit;

namespace AlbeRo.Viper.LxEvents.Tests
{
    public class SyncEventsTests
    {
        [Fact]
        public void WaitAnyTellsNewEventFromExit()
        {
            var syncEvents = new SyncEvents();

            syncEvents.NewEventHandle.Set();
            Assert.Equal(0, WaitHandle.WaitAny(syncEvents.EventArray, 1000));

            syncEvents.ExitThreadHandle.Set();
            // WaitAny returns the lowest signalled index, so 1 is expected only if the first wait
            // reset NewEventHandle.
            Assert.Equal(1, WaitHandle.WaitAny(syncEvents.EventArray, 1000));
        }
    }
}
