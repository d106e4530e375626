using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    ///  Defines an LxEvent to be sent to client for Programmer status update.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class LumenXEvent
    {
        /// <summary>
        ///  Monotonically Increasing Integer Representing An Event And Provides A Cheap
        ///  Way To Detect Event Arrival Out of Sequence.
        /// </summary>
        [DataMember]
        public uint EventSequenceNumber;

        /// <summary>
        ///  Type Of Event Being Sent. Could Be a State Change Or Other Indication.
        /// </summary>
        [DataMember]
        public LumenXEventTypes EventType;

        /// <summary>
        ///  If The Type Was Command, This Is The Command Type In Progress.
        /// </summary>
        [DataMember]
        public LumenXCommandTypes CommandType;

        /// <summary>
        ///  Programmer IP Address Where Event Was Generated.
        /// </summary>
        [DataMember]
        public string EventSourceIP;

        /// <summary>
        ///  String Containing Information About The Event Between Programmer And Client.
        /// </summary>
        [DataMember]
        public string Message;

        /// <summary>
        ///  If This Is Populated With A Non-Zero (Logical Site Identifier), Then This Event
        ///  Applies To The Site Represented.
        ///  This May Be Useful Once Programmers Support Parallelization To Disambiguate Which
        ///  Sites' Are Complete, For Example.
        /// </summary>
        [DataMember]
        public uint EventSiteID;

        /// <summary>
        ///  Time Of Event To Milliseconds.
        /// </summary>
        [DataMember]
        public DateTime EventTime;

        /// <summary>
        ///  Since LxEvents may get derived off of LumenXEvent defined in this file,
        ///  use reflection to provide a list of all loaded types that are sub classes
        ///  of LumenXEvent.
        ///
        ///  Note:  WCF requires all types used in message definitions (request and responses)
        ///  to be included in the LxEvent.
        /// </summary>
        private static IEnumerable<Type> GetKnownTypes()
        {
            // Every loaded assembly is scanned, so a subclass defined outside this assembly still
            // serializes as its own class. SocketEvent in the tests is one such subclass.
            List<Type> list = new List<Type>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                list.AddRange(GetLoadableTypes(a).Where(type => type.IsSubclassOf(typeof(LumenXEvent))));

            return list;
        }

        /// <summary>
        ///  Get all loaded types for a given assembly
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // GetTypes throws if any type in the assembly fails to load. The exception's Types
                // array holds the types that did load, with null for the rest, so one bad assembly
                // does not stop the scan.
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        ///  Defines default constructor.
        /// </summary>
        public LumenXEvent()
        {
            // String fields start as "-" rather than null. EventSiteID 0 means the event applies
            // to no particular site.
            CommandType = LumenXCommandTypes.COMMAND_TYPE_NONE;
            EventSequenceNumber = 0;
            EventSourceIP = "-";
            Message = "-";
            EventSiteID = 0;
            // DateTime.Now is local time, and it is taken when the object is built, not when it is
            // sent.
            EventTime = DateTime.Now;
        }

    }
}
