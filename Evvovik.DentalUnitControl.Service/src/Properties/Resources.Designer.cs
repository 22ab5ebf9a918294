//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx, in the form ResXFileCodeGenerator gives it.
//------------------------------------------------------------------------------

namespace Evvovik.DentalUnitControl.Service.Properties {

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Evvovik.DentalUnitControl.Service.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all resource lookups.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        ///   Looks up a localized string similar to Stand by.
        /// </summary>
        internal static string TaskState_StandBy {
            get { return ResourceManager.GetString("TaskState_StandBy", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to No response from the unit.
        /// </summary>
        internal static string TaskState_ResponseTimeout {
            get { return ResourceManager.GetString("TaskState_ResponseTimeout", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Closing the connection.
        /// </summary>
        internal static string TaskState_CloseConnection {
            get { return ResourceManager.GetString("TaskState_CloseConnection", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Opening the connection.
        /// </summary>
        internal static string TaskState_OpenConnection {
            get { return ResourceManager.GetString("TaskState_OpenConnection", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Firmware requested.
        /// </summary>
        internal static string TaskState_GetUnitConfigurationFirmwareRequested {
            get { return ResourceManager.GetString("TaskState_GetUnitConfigurationFirmwareRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Firmware received.
        /// </summary>
        internal static string TaskState_GetUnitConfigurationFirmwareFinished {
            get { return ResourceManager.GetString("TaskState_GetUnitConfigurationFirmwareFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Nodes requested.
        /// </summary>
        internal static string TaskState_GetUnitConfigurationNodesRequested {
            get { return ResourceManager.GetString("TaskState_GetUnitConfigurationNodesRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading the unit configuration interrupted.
        /// </summary>
        internal static string TaskState_GetUnitConfigurationInterrupted {
            get { return ResourceManager.GetString("TaskState_GetUnitConfigurationInterrupted", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unit configuration received.
        /// </summary>
        internal static string TaskState_GetUnitConfigurationFinished {
            get { return ResourceManager.GetString("TaskState_GetUnitConfigurationFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Message stack requested.
        /// </summary>
        internal static string TaskState_GetMessageStackRequested {
            get { return ResourceManager.GetString("TaskState_GetMessageStackRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading the message stack interrupted.
        /// </summary>
        internal static string TaskState_GetMessageStackInterrupted {
            get { return ResourceManager.GetString("TaskState_GetMessageStackInterrupted", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Message stack received.
        /// </summary>
        internal static string TaskState_GetMessageStackFinished {
            get { return ResourceManager.GetString("TaskState_GetMessageStackFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Log files received.
        /// </summary>
        internal static string TaskState_GetLogFilesFinished {
            get { return ResourceManager.GetString("TaskState_GetLogFilesFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading the log files interrupted.
        /// </summary>
        internal static string TaskState_GetLogFilesInterrupted {
            get { return ResourceManager.GetString("TaskState_GetLogFilesInterrupted", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Log files requested.
        /// </summary>
        internal static string TaskState_GetLogFilesRequested {
            get { return ResourceManager.GetString("TaskState_GetLogFilesRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to No log files found.
        /// </summary>
        internal static string TaskState_GetLogFilesNoFileFound {
            get { return ResourceManager.GetString("TaskState_GetLogFilesNoFileFound", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log start requested.
        /// </summary>
        internal static string TaskState_LiveLogStartRequested {
            get { return ResourceManager.GetString("TaskState_LiveLogStartRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log stop requested.
        /// </summary>
        internal static string TaskState_LiveLogStopRequested {
            get { return ResourceManager.GetString("TaskState_LiveLogStopRequested", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log stopped.
        /// </summary>
        internal static string TaskState_LiveLogStopFinished {
            get { return ResourceManager.GetString("TaskState_LiveLogStopFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log running.
        /// </summary>
        internal static string TaskState_LiveLogRunning {
            get { return ResourceManager.GetString("TaskState_LiveLogRunning", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log paused.
        /// </summary>
        internal static string TaskState_LiveLogPause {
            get { return ResourceManager.GetString("TaskState_LiveLogPause", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Live log interrupted.
        /// </summary>
        internal static string TaskState_LiveLogInterrupted {
            get { return ResourceManager.GetString("TaskState_LiveLogInterrupted", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading the service file.
        /// </summary>
        internal static string TaskState_ReadingServiceXMLFile {
            get { return ResourceManager.GetString("TaskState_ReadingServiceXMLFile", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Service file read.
        /// </summary>
        internal static string TaskState_ReadingServiceXMLFileFinished {
            get { return ResourceManager.GetString("TaskState_ReadingServiceXMLFileFinished", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to No service file found.
        /// </summary>
        internal static string TaskState_ReadingServiceXMLFileNoFileFound {
            get { return ResourceManager.GetString("TaskState_ReadingServiceXMLFileNoFileFound", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Service file erroneous.
        /// </summary>
        internal static string TaskState_ReadingServiceXMLFileErroneous {
            get { return ResourceManager.GetString("TaskState_ReadingServiceXMLFileErroneous", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to In progress.
        /// </summary>
        internal static string TaskResult_InProgress {
            get { return ResourceManager.GetString("TaskResult_InProgress", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Succeeded.
        /// </summary>
        internal static string TaskResult_Succeeded {
            get { return ResourceManager.GetString("TaskResult_Succeeded", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        internal static string TaskResult_Error {
            get { return ResourceManager.GetString("TaskResult_Error", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to No CAN log files found.
        /// </summary>
        internal static string Progress_NoCanLogFiles {
            get { return ResourceManager.GetString("Progress_NoCanLogFiles", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Amalgam changed.
        /// </summary>
        internal static string Log_AmalgamChange {
            get { return ResourceManager.GetString("Log_AmalgamChange", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Node changed.
        /// </summary>
        internal static string Log_NodeChange {
            get { return ResourceManager.GetString("Log_NodeChange", resourceCulture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Service job done.
        /// </summary>
        internal static string Log_CommonJob {
            get { return ResourceManager.GetString("Log_CommonJob", resourceCulture); }
        }
    }
}
