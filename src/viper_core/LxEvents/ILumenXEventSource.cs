using System;
using System.ServiceModel;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    ///  ILumenXEventSource represents the Service Interface between Programmer component.
    ///  The interface is used for registering clients for for LxEvents to the Programmer.
    /// </summary>
    [ServiceContract]
    public interface ILumenXEventSource
    {
        /// <summary>
        ///  START REGISTRATION
        ///  Allows A Client To Start Receiving LxEvent Notifications From The Service.
        ///  May Be Called Multiple Times To Add Specific Events To Specific Client Lists In The Future.
        /// </summary>
        [OperationContract]
        void StartLxEvents(Uri clientUri);

        /// <summary>
        ///  STOP REGISTRATION
        ///  Allows A Client To Remove Specific Events Or All Events From The Receive List To The Service
        ///  May Be Called Multiple Times To Add Specific Events To Specific Client Lists In The Future.
        /// </summary>
        [OperationContract]
        void StopLxEvents(Uri clientUri);
    }
}
