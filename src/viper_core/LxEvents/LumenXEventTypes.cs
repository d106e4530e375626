/*
 * Names the kinds of event a programmer can report; subscribers of LumenXEventClient put these
 * values in their accepted-event sets, and incoming events are matched against them through their
 * EventType.
 */
namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    ///  List of objects that can be sent to register
    /// </summary>
    public enum LumenXEventTypes
    {
        /// <summary>
        /// Values follow declaration order from RemoveAdapter at 0 to ConnectionKeepAliveEvent at
        /// 33, so inserting or reordering a member changes the numbers of all members after it.
        /// </summary>
        RemoveAdapter,

        InsertAdapter,

        OverCurrent,

        AdapterPowerFault,

        AdapterValidationStarted,

        SingleAdapterValidationComplete,

        AllAdapterValidationCompleted,

        ProgrammingCompleteEvent,

        CacheProgrammingCompleteEvent,

        DeviceProgrammingCompleteEvent,

        TerminateDataTransfer,

        BlankCheckStartEvent,

        BlankCheckCompleteEvent,

        EraseStartEvent,

        EraseCompleteEvent,

        ProgramDataStartEvent,

        ProgramDataCompleteEvent,

        ProgramVerifyStartEvent,

        ProgramVerifyCompleteEvent,

        SecureVerifyStartEvent,

        SecureVerifyCompleteEvent,

        PostRegionCompleteEvent,

        SetCacheStartEvent,

        SetCacheEndEvent,

        RunCacheStartEvent,

        RunCacheEndEvent,

        ProgrammerConnectEvent,

        ProgrammerDisconnectEvent,

        ProgrammerMetricUpdate,

        AuditDataAvailable,

        DownloadCompleteEvent,

        DownloadFailEvent,

        DownloadCrcFailEvent,

        ConnectionKeepAliveEvent,
    }
}
