using System.ServiceModel;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// Defines LxEvents service and is implemented by the client to receive events from a Programmer instance.
    /// </summary>
    [ServiceContract]
    public interface ILumenXEvents
    {
        /// <summary>
        /// Defines a call back for all LxEvents received. Clients are expected to parse the payload
        /// against which LxEvents they are interested in to implement access control.
        /// </summary>
        /// <param name="e">LxEvent with data to send to programmer clients, if any</param>
        [OperationContract(IsOneWay = true)]
        void EventReceived(LumenXEvent e);
    }
}
