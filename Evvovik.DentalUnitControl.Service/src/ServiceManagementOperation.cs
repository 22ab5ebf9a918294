/*
 * Enumerations describing service management work: which operation to run, whether a task is still
 * in progress, succeeded or failed, and the detailed states a task passes through. The states are
 * grouped per operation, alongside connection, timeout and file-lookup outcomes.
 */
namespace Evvovik.DentalUnitControl.Service
{
    public enum ServiceManagementOperation
    {
        /// <summary>
        /// Being first, NOP has the value 0 and is what an unassigned field of this type holds.
        /// </summary>
        NOP,
        GetUnitConfiguration,
        GetMessageStack,
        RunLiveLog,
        RunExtendedLiveLog,
        GetExtendedMessageStack,
        GetEasyTouchLogFiles,
        SaveCanLogFiles,
        ReadServiceXMLFile
    }

    public enum ServiceManagementTaskResult
    {
        /// <summary>
        /// InProgress is 0, so a default-initialized result reads as still running rather than
        /// succeeded.
        /// </summary>
        InProgress,
        Succeeded,
        Error
    }

    public enum ServiceManagementTaskState
    {
        StandBy, /// 0

        OpenConnection, /// 1

        GetMessageStackRequested, /// 2
        GetMessageStackInterrupted, /// 3
        GetMessageStackFinished, /// 4

        GetUnitConfigurationFirmwareRequested, /// 5
        GetUnitConfigurationFirmwareFinished, /// 6

        GetUnitConfigurationNodesRequested, /// 7

        GetUnitConfigurationInterrupted,  /// 8
        GetUnitConfigurationFinished,  /// 9

        LiveLogStartRequested, /// 10
        LiveLogRunning, /// 11
        LiveLogPause, /// 12
        LiveLogStopRequested, /// 13
        LiveLogInterrupted, /// 14
        LiveLogStopFinished, /// 15

        ResponseTimeout, /// 16

        CloseConnection, /// 17

        GetLogFilesOpenConnection, /// 18
        GetLogFilesRequested, /// 19
        GetLogFilesInterrupted, /// 20
        GetLogFilesFinished, /// 21

        GetLogFilesNoFileFound, /// 22

        ReadingServiceXMLFile, /// 23
        ReadingServiceXMLFileFinished, /// 24
        ReadingServiceXMLFileNoFileFound, /// 25
        ReadingServiceXMLFileErroneous, /// 26
    }
}
