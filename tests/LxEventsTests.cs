/*
 * Runs the event source and the client end to end in one process. Each test subscribes named
 * callbacks that add to BlockingCollections, sends events through the source, and checks which
 * events arrive, in what order and with what fields. Take waits up to ten seconds for an event,
 * and AssertNoneArrives waits half a second for none. Log captures the NLog messages written
 * during an action, through the MemoryTarget that the static constructor configures once. Tests
 * unsubscribe in finally, so later tests on the shared client start with no leftover subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AlbeRo.Viper.Utils;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace AlbeRo.Viper.LxEvents.Tests
{
    /// <summary>
    ///  The Programmer's LumenXEventSource (port 8099) and a client's LumenXEventClient (port 8100),
    ///  one of each to a process, both in this process: these tests run one at a time.
    /// </summary>
    public class LxEventsTests
    {
        /// <summary>
        /// Static because logging configuration is global and set once. The layout keeps only the
        /// message text, which is what Log returns.
        /// </summary>
        private static readonly MemoryTarget _log = new MemoryTarget { Layout = "${message}" };
        private readonly LumenXEventSource _source = LumenXEventSource.GetEventSource();
        private readonly LumenXEventClient _client = LumenXEventClient.GetEventSource("8100");
        private readonly string _programmerIp = MiscTools.LocalIPAddress();

        static LxEventsTests()
        {
            // Sends Debug and higher from every logger to the memory target, so messages written
            // inside the source and the client are captured.
            SimpleConfigurator.ConfigureForTargetLogging(_log, LogLevel.Debug);
        }

        [Fact]
        public void SubscriberGetsEventsOfItsTypeInSequence()
        {
            var received = new BlockingCollection<LumenXEvent>();
            // This subscription accepts only EraseStartEvent, so of the three events sent just two
            // should arrive.
            _client.ConnectToLxEvents("erase", _programmerIp, received.Add, LumenXEventTypes.EraseStartEvent);
            try
            {
                Send(LumenXEventTypes.EraseStartEvent);
                Send(LumenXEventTypes.OverCurrent);
                Send(LumenXEventTypes.EraseStartEvent);

                var first = Take(received);
                var second = Take(received);
                Assert.Equal(LumenXEventTypes.EraseStartEvent, first.EventType);
                Assert.Equal(LumenXEventTypes.EraseStartEvent, second.EventType);
                // Sequence numbers count every sent event, including the OverCurrent this
                // subscriber filters out. If the first erase event is 5, OverCurrent gets 6 and
                // the second erase event 7.
                Assert.Equal(first.EventSequenceNumber + 2, second.EventSequenceNumber);
                // The reported source IP must equal this machine's address as LocalIPAddress finds
                // it.
                Assert.Equal(_programmerIp, first.EventSourceIP);
                // Also proves the OverCurrent event between the two was not delivered.
                AssertNoneArrives(received);
            }
            finally
            {
                _client.DisconnectFromLxEvents("erase");
            }
        }

        [Fact]
        public void SubscribersShareOneConnectionUntilTheLastLeaves()
        {
            var erase = new BlockingCollection<LumenXEvent>();
            var faults = new BlockingCollection<LumenXEvent>();
            _client.ConnectToLxEvents("erase", _programmerIp, erase.Add, LumenXEventTypes.EraseStartEvent);
            // One subscription can accept several types when given a set.
            _client.ConnectToLxEvents("faults", _programmerIp, faults.Add, new HashSet<LumenXEventTypes> { LumenXEventTypes.OverCurrent, LumenXEventTypes.AdapterPowerFault });

            Send(LumenXEventTypes.EraseStartEvent);
            Send(LumenXEventTypes.OverCurrent);
            Send(LumenXEventTypes.AdapterPowerFault);
            Assert.Equal(LumenXEventTypes.EraseStartEvent, Take(erase).EventType);
            Assert.Equal(LumenXEventTypes.OverCurrent, Take(faults).EventType);
            Assert.Equal(LumenXEventTypes.AdapterPowerFault, Take(faults).EventType);
            AssertNoneArrives(erase);

            // Uses the overload that also takes the Programmer's IP.
            _client.DisconnectFromLxEvents("erase", _programmerIp);
            Send(LumenXEventTypes.EraseStartEvent);
            Send(LumenXEventTypes.OverCurrent);
            Assert.Equal(LumenXEventTypes.OverCurrent, Take(faults).EventType);
            // After "erase" leaves, its events stop while "faults" still receives on the same
            // client.
            AssertNoneArrives(erase);

            // The "joins" callback subscribes "erase" again from inside event delivery. The next
            // EraseStartEvent must reach that new subscription.
            _client.ConnectToLxEvents("joins", _programmerIp, e => _client.ConnectToLxEvents("erase", _programmerIp, erase.Add, LumenXEventTypes.EraseStartEvent), LumenXEventTypes.OverCurrent);
            Send(LumenXEventTypes.OverCurrent);
            Send(LumenXEventTypes.EraseStartEvent);
            Assert.Equal(LumenXEventTypes.OverCurrent, Take(faults).EventType);
            Assert.Equal(LumenXEventTypes.EraseStartEvent, Take(erase).EventType);
            _client.DisconnectFromLxEvents("joins");
            _client.DisconnectFromLxEvents("erase");

            // Removing the last remaining subscriber must log text containing "has unsubscribed".
            // After that, a sent OverCurrent reaches no one.
            Assert.Contains("has unsubscribed", Log(() => _client.DisconnectFromLxEvents("faults")));
            Send(LumenXEventTypes.OverCurrent);
            AssertNoneArrives(faults);
        }

        [Fact]
        public void DerivedEventArrivesAsItsOwnClass()
        {
            var received = new BlockingCollection<LumenXEvent>();
            _client.ConnectToLxEvents("sockets", _programmerIp, received.Add, LumenXEventTypes.OverCurrent);
            try
            {
                // A derived event goes through the same SendEvent as a base event.
                _source.SendEvent(new SocketEvent { EventType = LumenXEventTypes.OverCurrent, Socket = 3 });

                // It must arrive as SocketEvent, not as a plain LumenXEvent, with its own
                // DataMember value kept.
                var socketEvent = Assert.IsType<SocketEvent>(Take(received));
                Assert.Equal(3, socketEvent.Socket);
            }
            finally
            {
                _client.DisconnectFromLxEvents("sockets");
            }
        }

        [Fact]
        public void ClientThatFailsIsDroppedAndOthersStillGetTheEvent()
        {
            var received = new BlockingCollection<LumenXEvent>();
            _client.ConnectToLxEvents("live", _programmerIp, received.Add, LumenXEventTypes.OverCurrent);
            try
            {
                // No client listens at this address in these tests, so each delivery to it fails.
                var deadClient = new Uri("http://127.0.0.1:8101/LumenXEventClient");
                _source.StartLxEvents(deadClient);

                // The first send must log the failing URI. The second send must not mention it,
                // which shows the client was dropped after one failure. The live subscriber must
                // still get both events.
                Assert.Contains(deadClient.ToString(), Log(() => Send(LumenXEventTypes.OverCurrent)));
                Assert.DoesNotContain(deadClient.ToString(), Log(() => Send(LumenXEventTypes.OverCurrent)));
                Take(received);
                Take(received);
            }
            finally
            {
                _client.DisconnectFromLxEvents("live");
            }
        }

        private void Send(LumenXEventTypes eventType)
        {
            _source.SendEvent(new LumenXEvent { EventType = eventType });
        }

        private static LumenXEvent Take(BlockingCollection<LumenXEvent> received)
        {
            LumenXEvent e;
            // Waits up to ten seconds; on timeout the test fails with the given message.
            Assert.True(received.TryTake(out e, 10000), "No event arrived.");
            return e;
        }

        private static void AssertNoneArrives(BlockingCollection<LumenXEvent> received)
        {
            LumenXEvent e;
            // Proves only that nothing arrived within half a second.
            Assert.False(received.TryTake(out e, 500), "An event arrived that was not accepted.");
        }

        /// <summary>
        ///  Returns what the loggers write while action runs.
        /// </summary>
        private static string Log(Action action)
        {
            // Cleared first, so the result holds only messages written while action runs.
            _log.Logs.Clear();
            action();
            return string.Join("\n", _log.Logs);
        }
    }
}
