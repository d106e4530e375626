using System.Runtime.Serialization;

namespace AlbeRo.Viper.LxEvents.Tests
{
    /// <summary>
    ///  An event derived as a Programmer's software derives its own, with a member of its own.
    /// </summary>
    [DataContract]
    public class SocketEvent : LumenXEvent
    {
        /// <summary>
        /// Without DataMember, Socket would not be serialized and would arrive as 0.
        /// </summary>
        [DataMember]
        public int Socket;
    }
}
