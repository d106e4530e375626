/*
 * Enumerates command kinds by name, with values taken from position: COMMAND_TYPE_NONE is 0 and
 * each later member is one higher.
 */
namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// List of commands that an be sent to register for usage wth LxEvents
    /// </summary>
    public enum LumenXCommandTypes
    {
        COMMAND_TYPE_NONE,

        COMMAND_TYPE_START_DOWNLOAD,

        COMMAND_TYPE_START_JOB,

        COMMAND_TYPE_READ_DEVICE,

        COMMAND_TYPE_ABORT,

        COMMAND_TYPE_StartLxEvents,

        COMMAND_TYPE_StopLxEvents,

        COMMAND_TYPE_RunCache,

        COMMAND_TYPE_EndSetCache,

        COMMAMD_TYPE_EndRunCache,

        /// <summary>
        /// Shares the value of the member above instead of taking a new one, so both names equal 9
        /// and COMMAND_TYPE_LoadDriverPackage continues at 10.
        /// </summary>
        COMMAND_TYPE_EndRunCache = COMMAMD_TYPE_EndRunCache,

        COMMAND_TYPE_LoadDriverPackage,

        COMMAND_TYPE_SaveJobDescription,

        COMMAND_TYPE_SetCache,

        COMMAND_TYPE_SetCacheRegionInternalChecksum,

        COMMAND_TYPE_RunRead,

        COMMAND_TYPE_EndDriver,

        COMMAND_TYPE_RunEmptySocketCheck,

        COMMAND_TYPE_OpenSockets,

        COMMAND_TYPE_CloseSockets,

        COMMAND_TYPE_StartDriver,

        COMMAND_TYPE_LoadDriverFile,

        COMMAND_TYPE_StartDriverForReadingDevice,
    }
}
