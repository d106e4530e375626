/*
 * Runs an event source and a client in one process. The client subscribes under the name "example"
 * to the event types named after the port argument, and prints each event it gets as sequence
 * number, type, source IP and message. Each line of standard input whose first word names an event
 * type is then sent through the source. At end of input the program waits a second, then
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlbeRo.Viper.LxEvents;
using AlbeRo.Viper.Utils;

namespace AlbeRo.Viper.LxEventsExample
{
    /// <summary>
    ///  Plays the Programmer software and a client program: usage LxEventsExample CLIENT_PORT EVENT_TYPE...
    ///  Each line of standard input, "EVENT_TYPE MESSAGE", is sent as an event; each accepted event is printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var source = LumenXEventSource.GetEventSource();
            var client = LumenXEventClient.GetEventSource(args[0]);
            var programmerIp = MiscTools.LocalIPAddress();
            // Enum.Parse throws on any argument that is not exactly a LumenXEventTypes name, so a
            // mistyped type stops the program before it subscribes.
            var acceptedEvents = new HashSet<LumenXEventTypes>(args.Skip(1).Select(a => (LumenXEventTypes)Enum.Parse(typeof(LumenXEventTypes), a)));
            client.ConnectToLxEvents("example", programmerIp, e => Console.WriteLine(e.EventSequenceNumber + " " + e.EventType + " " + e.EventSourceIP + " " + e.Message), acceptedEvents);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only: "OverCurrent too high" gives the type
                // "OverCurrent" and the message "too high". A line with no space gives a single
                // word and an empty message.
                var words = line.Split(new[] { ' ' }, 2);
                if (!Enum.IsDefined(typeof(LumenXEventTypes), words[0]))
                {
                    Console.WriteLine("Skipped, no such event type: " + line);
                    continue;
                }

                source.SendEvent(new LumenXEvent
                {
                    EventType = (LumenXEventTypes)Enum.Parse(typeof(LumenXEventTypes), words[0]),
                    Message = words.Length > 1 ? words[1] : ""
                });
            }

            // Leaves time for the last events sent to reach the print callback before the
            // subscription is removed.
            Thread.Sleep(1000);
            client.DisconnectFromLxEvents("example");
            return 0;
        }
    }
}
