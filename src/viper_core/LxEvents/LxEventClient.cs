/*
 * Receives LxEvents pushed by programmers and hands them to in-process subscribers. A single
 * shared instance, created by GetEventSource, hosts the ILumenXEvents endpoint on the given local
 * port, so GetEventSource must be called before anything else. ConnectToLxEvents then opens, once
 * per programmer IP, a proxy to that programmer's event source on port 8099 and registers this
 * endpoint's URI through StartLxEvents. Each channel keeps a map of subscriber ids to a callback
 * and an event filter; EventReceived picks the channel by the event's source IP and calls each
 * matching callback, and the last DisconnectFromLxEvents for a programmer unregisters and closes
 * its proxy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using NLog;
using AlbeRo.Viper.Utils;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// ServiceHost is given this object itself, which WCF accepts only in single instance mode, so
    /// every incoming call runs on this one instance and its shared _channels map.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LumenXEventClient : ILumenXEvents
    {
        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly object _lockObject = new object();
        private ServiceHost _serviceHost = null;

        /// <summary>
        /// Singleton implementation of a LumenXEventClient.
        /// </summary>
        private static LumenXEventClient _onlyInstance = null;

        /// <summary>
        /// Provides the only entry point to get an instance of LxEvent Client.
        /// The client is necessary to get the events published programmers.
        /// </summary>
        public static LumenXEventClient GetEventSource(string clientPort)
        {
            // The lock makes concurrent first calls create only one instance; the port passed on
            // any later call is ignored because the existing instance is returned.
            lock (_lockObject)
            {
                return _onlyInstance ?? (_onlyInstance = new LumenXEventClient(clientPort));
            }
        }

        #region Members and Structs for LxEvents server interface

        /// <summary>
        /// AcceptedEvents may be null, which EventReceived treats as accepting every event type.
        /// </summary>
        private struct SubscriberInfo
        {
            public Action<LumenXEvent> OnReceiveEvent;
            public HashSet<LumenXEventTypes> AcceptedEvents;
        }

        private struct ChannelInfo
        {
            /// <summary>
            /// Subscribers is a reference inside a struct, so copies of a ChannelInfo read from
            /// _channels still add to and remove from the same dictionary.
            /// </summary>
            public ConcurrentDictionary<string, SubscriberInfo> Subscribers;
            public ILumenXEventSource EventSource;
        }
        /// <summary>
        /// Keyed by the programmer IP text exactly as callers pass it; an event whose EventSourceIP
        /// text differs from the key finds no channel.
        /// </summary>
        private ConcurrentDictionary<string, ChannelInfo> _channels = new ConcurrentDictionary<string, ChannelInfo>();
        private readonly string _clientPort;
        /// <summary>
        /// Overwritten with the local address chosen for each newly connected programmer;
        /// ShutdownConnectionToTheSource builds the URI it unregisters from this field.
        /// </summary>
        private string _clientIp;

        #endregion

        #region Constructors

        /// <summary>
        ///  A singleton implementation of an LxEvent Client. This Client is not aware of actual Programmer
        ///  IP addresses until created, so the Client must first provide its LxEvents listening port and construct.
        /// </summary>
        private LumenXEventClient(string port)
        {
            _clientPort = port;

            // Base address is localhost with the caller's port; the endpoint added below is
            // relative, so it listens at this base plus the LumenXEventClient path.
            _serviceHost = new ServiceHost(this, new Uri("http://localhost:" + port + "/"));

            // Reuses an existing debug behavior if the host has one, since the behavior collection
            // rejects a second of the same type; either way faults sent to callers omit exception
            // details.
            var serviceDebugBehavior = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (serviceDebugBehavior == null)
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = false });
            else
                serviceDebugBehavior.IncludeExceptionDetailInFaults = false;

            // Same find-or-add pattern, capping concurrent calls, sessions and instances at 100
            // each.
            var serviceThrottlingBehavior = _serviceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (serviceThrottlingBehavior == null)
                _serviceHost.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 100, MaxConcurrentInstances = 100, MaxConcurrentSessions = 100 });
            else
            {
                serviceThrottlingBehavior.MaxConcurrentCalls = 100;
                serviceThrottlingBehavior.MaxConcurrentSessions = 100;
                serviceThrottlingBehavior.MaxConcurrentInstances = 100;
            }

            try
            {
                WSHttpBinding binding = new WSHttpBinding(SecurityMode.None);
                binding.UseDefaultWebProxy = false;
                // 16777216 bytes is 16 MiB, the largest message and array this endpoint accepts;
                // the programmer side uses the same limits.
                binding.MaxReceivedMessageSize = 16777216;
                binding.ReaderQuotas.MaxArrayLength = 16777216;

                _serviceHost.AddServiceEndpoint(typeof(ILumenXEvents), binding, CLIENT_ID);
                _serviceHost.Open();
            }
            catch (Exception)
            {
                _logger.Error("Error in adding service endpoint at http://localhost:" + port + "/LumenXEventClient");
                // Abort releases the partly opened host before the rethrow, so construction fails,
                // _onlyInstance stays null and a later GetEventSource call tries again.
                _serviceHost.Abort();
                throw;
            }

            _logger.Info("LumenX Event Source Service Started at http://localhost:" + port + "/LumenXEventClient");
        }

        #endregion

        private const string CLIENT_ID = "LumenXEventClient";

        #region ILumenXEventClient Implmentation

        /// <summary>
        /// Adds one subscriber for one programmer. If a channel to that IP exists, the subscriber
        /// is added unless its id is already present, in which case only a warning is logged and
        /// the first callback and filter stay. Otherwise a proxy is opened, this client's callback
        /// URI is registered with the programmer, and the channel is stored with this subscriber as
        /// its first member.
        /// </summary>
        public void ConnectToLxEvents(string subscriberId, string programmerIp, Action<LumenXEvent> onReceiveEvent, HashSet<LumenXEventTypes> acceptedEvents)
        {
            ChannelInfo channelInfo;
            if (_channels.TryGetValue(programmerIp, out channelInfo))
            {
                if (!channelInfo.Subscribers.Keys.Contains(subscriberId))
                {
                    _logger.Info("Subscribing LxEvent client " + subscriberId + " to existing LxEvents source connection at " + programmerIp + ".");
                    SubscriberInfo subscriberInfo = new SubscriberInfo()
                        {
                            OnReceiveEvent = onReceiveEvent,
                            AcceptedEvents = acceptedEvents
                        };
                    channelInfo.Subscribers.TryAdd(subscriberId, subscriberInfo);
                }
                else
                    _logger.Warn("LxEvent client " + subscriberId + " was already subscribed to LxEvents source at " + programmerIp + ".");
            }
            else
            {
                WSHttpBinding binding = new WSHttpBinding(SecurityMode.None);
                binding.UseDefaultWebProxy = false;
                binding.MaxReceivedMessageSize = 16777216;
                binding.ReaderQuotas.MaxArrayLength = 16777216;

                // Port 8099 and this path match where LumenXEventSource hosts its endpoint.
                EndpointAddress endpointAddress = new EndpointAddress("http://" + programmerIp + ":8099/LumenXEventSourceProgrammer");
                ILumenXEventSource eventSource = ChannelFactory<ILumenXEventSource>.CreateChannel(binding, endpointAddress);
                (eventSource as IClientChannel).Open();

                // The local address returned for the programmer's IP goes into the callback URI;
                // an exception here or from StartLxEvents propagates before anything is stored in
                // _channels.
                _clientIp = MiscTools.GetLocalIPAddressMatching(programmerIp);
                eventSource.StartLxEvents(new Uri("http://" + _clientIp + ":" + _clientPort + "/LumenXEventClient"));

                channelInfo = new ChannelInfo()
                {
                    Subscribers = new ConcurrentDictionary<string, SubscriberInfo>()
                };

                SubscriberInfo subscriberInfo = new SubscriberInfo()
                {
                    OnReceiveEvent = onReceiveEvent,
                    AcceptedEvents = acceptedEvents
                };

                channelInfo.Subscribers.TryAdd(subscriberId, subscriberInfo);
                channelInfo.EventSource = eventSource;
                // Stored only after StartLxEvents returned, so every channel in the map has been
                // registered with its programmer.
                _channels[programmerIp] = channelInfo;

                _logger.Info("Subscribing LxEvent client " + subscriberId + " to new LxEvents source connection at " + programmerIp + ".");
            }
        }

        /// <summary>
        /// Wraps the single event type in a new set, so this overload never passes a null filter.
        /// </summary>
        public void ConnectToLxEvents(string subscriberId, string programmerIp, Action<LumenXEvent> onReceiveEvent, LumenXEventTypes acceptedEvent)
        {
            var acceptedEvents = new HashSet<LumenXEventTypes> { acceptedEvent };
            ConnectToLxEvents(subscriberId, programmerIp, onReceiveEvent, acceptedEvents);
        }

        /// <summary>
        /// One set is built and shared by this subscriber's entry on every listed programmer.
        /// </summary>
        public void ConnectToLxEvents(string subscriberId, IEnumerable<string> programmerIps, Action<LumenXEvent> onReceiveEvent, LumenXEventTypes acceptedEvent)
        {
            var acceptedEvents = new HashSet<LumenXEventTypes> { acceptedEvent };
            foreach (var programmerIp in programmerIps)
                ConnectToLxEvents(subscriberId, programmerIp, onReceiveEvent, acceptedEvents);
        }

        public void ConnectToLxEvents(string subscriberId, IEnumerable<string> programmerIps, Action<LumenXEvent> onReceiveEvent, HashSet<LumenXEventTypes> acceptedEvents)
        {
            foreach (var programmerIp in programmerIps)
                ConnectToLxEvents(subscriberId, programmerIp, onReceiveEvent, acceptedEvents);
        }

        /// <summary>
        /// Tells the programmer to stop sending to this client's URI, then closes the proxy; on any
        /// failure the proxy is aborted instead and the exception is not passed on.
        /// </summary>
        private void ShutdownConnectionToTheSource(ILumenXEventSource eventSource)
        {
            try
            {
                _logger.Info("Shutting down connection to LxEvent source from client at http://" + _clientIp + ":" + _clientPort + "/LumenXEventClient.");
                eventSource.StopLxEvents(new Uri("http://" + _clientIp + ":" + _clientPort + "/LumenXEventClient"));
                (eventSource as IClientChannel).Close();
            }
            catch (Exception)
            {
                (eventSource as IClientChannel).Abort();
            }
        }

        /// <summary>
        /// Does nothing for an unknown programmer IP or subscriber id. Removing a channel's last
        /// subscriber unregisters from the programmer and drops the channel, so a later
        /// ConnectToLxEvents for that IP opens a new one.
        /// </summary>
        public void DisconnectFromLxEvents(string subscriberId, string programmerIp)
        {
            ChannelInfo channelInfo;
            if (!_channels.TryGetValue(programmerIp, out channelInfo))
                return;

            if (channelInfo.Subscribers.Keys.Contains(subscriberId))
            {
                _logger.Info("Unsubscribing LxEvent client " + subscriberId + " from LxEvents source at " + programmerIp + ".");
                channelInfo.Subscribers.TryRemove(subscriberId, out _);
                if (channelInfo.Subscribers.Count == 0)
                {
                    // Shutdown connection
                    ShutdownConnectionToTheSource(channelInfo.EventSource);
                    _channels.TryRemove(programmerIp, out channelInfo);
                }
            }
        }

        public void DisconnectFromLxEvents(string subscriberId, IEnumerable<string> programmerIps)
        {
            foreach (var programmerIp in programmerIps)
                DisconnectFromLxEvents(subscriberId, programmerIp);
        }

        public void DisconnectFromLxEvents(string subscriberId)
        {
            // ToList takes a snapshot of the keys because the loop can remove channels from
            // _channels.
            foreach (var programmerIp in _channels.Keys.ToList())
                DisconnectFromLxEvents(subscriberId, programmerIp);
        }

        /// <summary>
        ///  Callback/Event invoked by the Programmer (i.e., server):
        ///
        ///  Called to notify all clients of an LxEvent of interest that happens somewhere.
        ///
        /// </summary>
        public void EventReceived(LumenXEvent e)
        {
            // Routing relies on EventSourceIP, which LumenXEventSource.SendEvent sets to its local
            // address; events from IPs with no channel are dropped.
            var programmerIp = e.EventSourceIP;
            ChannelInfo channelInfo;
            if (_channels.TryGetValue(programmerIp, out channelInfo))
            {
                foreach (var subscriberInfo in channelInfo.Subscribers.Values)
                {
                    // A null filter accepts everything; a subscriber whose set holds only
                    // InsertAdapter gets InsertAdapter events and skips RemoveAdapter ones.
                    if (subscriberInfo.AcceptedEvents == null || subscriberInfo.AcceptedEvents.Contains(e.EventType))
                        subscriberInfo.OnReceiveEvent(e);
                }
            }
        }

        #endregion
    }
}
