/*
 * Publishes LxEvents from a programmer to registered clients. A single shared instance, created by
 * GetEventSource, hosts the ILumenXEventSource endpoint on port 8099, where clients call
 * StartLxEvents with their callback URI; each registration opens a proxy back to that URI, stored
 * under the URI text. SendEvent stamps each event with a sequence number and this machine's
 * address, then calls EventReceived on every stored proxy, dropping any subscriber whose call
 * fails. StopLxEvents removes a registration and closes its proxy.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using NLog;
using AlbeRo.Viper.Utils;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    ///  Represents service implementation of LumenXEventSource Service interface.
    ///  The implementation of this interface is created once per Programmer software.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LumenXEventSource : ILumenXEventSource
    {
        //!< Provides NLog Logger implementation for this class.
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards creation of the single instance in GetEventSource.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// These three values form the address clients connect to; LumenXEventClient builds its
        /// proxy address from the same port and path, so a change here needs the same change there.
        /// </summary>
        private static readonly string hostname = "localhost";
        private static readonly int port = 8099;
        private static readonly string endpoint = "LumenXEventSourceProgrammer";

        /// <summary>
        ///  Singleton implementation of a LumenXEventSource.
        /// </summary>
        private static LumenXEventSource _onlyInstance = null;

        /// <summary>
        /// Provides only entry point to get an instance of LumenXEventSource.
        /// The client is necessary to register for programmer events published from the programmer.
        /// </summary>
        public static LumenXEventSource GetEventSource()
        {
            lock (_lockObject)
            {
                // A failing constructor leaves _onlyInstance null, so the next call tries to open
                // the host again.
                return _onlyInstance ?? (_onlyInstance = new LumenXEventSource());
            }
        }

        #region Members and Structs for LxEvents server interface

        private struct SubscriberInfo
        {
            public Uri UriToClient;
            public ILumenXEvents ClientChannel;
        }

        /// <summary>
        /// Keyed by the client URI's ToString text; two URIs that differ in text are separate
        /// subscribers and each gets every event.
        /// </summary>
        private readonly ConcurrentDictionary<string, SubscriberInfo> _subscribers = new ConcurrentDictionary<string, SubscriberInfo>();

        #endregion

        #region Constructors

        /// <summary>
        ///  A singleton implementation of an LxEvent Source. This Client is not aware of actual Client
        ///  IP addresses until created, so the Server must not only first start up in order for any clients to
        ///  connect.
        /// </summary>
        private LumenXEventSource()
        {
            // Listens on localhost with port 8099; the endpoint path is added relative to this
            // base.
            var serviceHost = new ServiceHost(this, new Uri($"http://{hostname}:{port}/"));

            // Find-or-add keeps one behavior of each type on the host while making faults omit
            // exception details.
            var serviceDebugBehavior = serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (serviceDebugBehavior == null)
                serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = false });
            else
                serviceDebugBehavior.IncludeExceptionDetailInFaults = false;

            // Caps concurrent calls, sessions and instances at 100 each.
            var serviceThrottlingBehavior = serviceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (serviceThrottlingBehavior == null)
                serviceHost.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 100, MaxConcurrentInstances = 100, MaxConcurrentSessions = 100 });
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
                // 16777216 bytes is 16 MiB, matching the limits LumenXEventClient uses.
                binding.MaxReceivedMessageSize = 16777216;
                binding.ReaderQuotas.MaxArrayLength = 16777216;

                serviceHost.AddServiceEndpoint(typeof(ILumenXEventSource), binding, endpoint);
                serviceHost.Open();
            }
            catch (Exception e)
            {
                _logger.ErrorException($"Error in adding service endpoint at http://{hostname}:{port}/{endpoint}", e);
                // Abort frees the host and the rethrow makes construction fail.
                serviceHost.Abort();
                throw;
            }

            _logger.Info($"LumenX Event Source Service Started at http://{hostname}:{port}/{endpoint}");
        }

        #endregion

        #region ILumenXEventSource Implmentation

        /// <summary>
        /// Opens a proxy to the client's ILumenXEvents endpoint at the exact URI the client
        /// registered, with the same unsecured binding and size limits.
        /// </summary>
        private ILumenXEvents ConnectToClient(Uri clientUri)
        {
            WSHttpBinding binding = new WSHttpBinding(SecurityMode.None);
            binding.UseDefaultWebProxy = false;
            binding.MaxReceivedMessageSize = 16777216;
            binding.ReaderQuotas.MaxArrayLength = 16777216;

            EndpointAddress endpointAddress = new EndpointAddress(clientUri);
            ILumenXEvents clientChannel = ChannelFactory<ILumenXEvents>.CreateChannel(binding, endpointAddress);
            (clientChannel as IClientChannel).Open();
            return clientChannel;
        }

        public void StartLxEvents(Uri clientUri)
        {
            SubscriberInfo subscriberInfo = new SubscriberInfo() { UriToClient = clientUri };
            string clientId = subscriberInfo.UriToClient.ToString();
            SubscriberInfo existingSubscriber;
            // A repeated registration from the same URI replaces the old one: its proxy is closed
            // before a new one is opened. If opening the new proxy throws, the client is left with
            // no subscription.
            if (_subscribers.TryRemove(clientId, out existingSubscriber))
            {
                (existingSubscriber.ClientChannel as IClientChannel).Close();
                _logger.Warn("LxEvent client " + clientId + " was already subscribed. Removed the subscription.");
            }

            subscriberInfo.ClientChannel = ConnectToClient(clientUri);
            // The indexer adds or replaces, so if two registrations for one URI race, the one
            // stored last wins.
            _subscribers[clientId] = subscriberInfo;
            _logger.Info("Subscribing LxEvent client " + clientId + ".");
        }

        public void StopLxEvents(Uri clientUri)
        {
            SubscriberInfo subscriberInfo;
            string clientId = clientUri.ToString();
            // An unknown URI only logs a warning.
            if (_subscribers.TryRemove(clientId, out subscriberInfo))
            {
                (subscriberInfo.ClientChannel as IClientChannel).Close();
                _logger.Info("LxEvent client " + clientId + " has unsubscribed.");
            }
            else
                _logger.Warn("LxEvent client " + clientId + " had already unsubscribed!");
        }

        #endregion

        private uint _eventSequenceNumber = 0;

        public void SendEvent(LumenXEvent e)
        {
            // Pre-increment makes the first event number 1, the second 2, and so on across all
            // clients; the same event object then goes to every subscriber with one number and one
            // source IP.
            e.EventSequenceNumber = ++_eventSequenceNumber;
            // LumenXEventClient finds its channel by this value, so it has to match the IP text
            // the client used to reach this programmer.
            e.EventSourceIP = MiscTools.LocalIPAddress();
            // Iterates over a snapshot of the keys so subscribers can be removed inside the loop;
            // TryGetValue skips ones removed in the meantime.
            foreach (var clientId in _subscribers.Keys.ToList())
            {
                SubscriberInfo subscriberInfo;
                if (_subscribers.TryGetValue(clientId, out subscriberInfo))
                {
                    try
                    {
                        // Any exception from the call removes the subscriber, so after one failed
                        // delivery a client gets nothing more until it calls StartLxEvents again;
                        // the handlers differ only in log level and message.
                        subscriberInfo.ClientChannel.EventReceived(e);
                    }
                    catch (TimeoutException)
                    {
                        _logger.Warn("Connection to client " + clientId + " has timed out.");
                        _subscribers.TryRemove(clientId, out subscriberInfo);
                    }
                    catch (CommunicationException ex)
                    {
                        _logger.WarnException("Error in connection to client " + clientId, ex);
                        _subscribers.TryRemove(clientId, out subscriberInfo);
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.Debug("Client " + clientId + " exited without shutting down properly. Removing dangling subscription.");
                        _subscribers.TryRemove(clientId, out subscriberInfo);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException("Unexpected error in connection to client " + clientId, ex);
                        _subscribers.TryRemove(clientId, out subscriberInfo);
                    }
                }
            }
        }
    }
}
