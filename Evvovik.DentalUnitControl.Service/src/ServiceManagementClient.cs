/*
 * Runs service sessions with one networked dental unit. It uses one TCP link shared by a
 * service-messages client and a unit-configuration client, plus an FTP client for log files.
 * Requests run synchronously or on the thread pool; on the pool an *AsyncRunning flag makes them
 * raise a completed event instead of returning data. One ServiceManagementTask holds the
 * operation, state and result that the entry points check, and macros call the single requests in
 * order, leaving the final cleanup to whichever operation owns the task. Replies, the one-shot
 * response timer and connection losses all end a wait through m_ResponseReceived, which
 * AwaitResponse reads together with m_ResponseTimeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xceed.Ftp;
using Xceed.Zip;

using Evvovik.Diagnostics;
using Evvovik.DentalUnitControl.Device;
using Evvovik.DentalUnitControl.Service.Serialization;
using Evvovik.DentalUnitControl.Service.Properties;
using Evvovik.Net.TcpIp;

namespace Evvovik.DentalUnitControl.Service
{
    /// <summary>
    /// Handles one request at a time for a single unit. No locks are taken, so callers must wait
    /// for a request to return, or for its completed event, before starting the next. The state
    /// checks at the entry points throw InvalidOperationException when the task is busy.
    /// </summary>
    public class ServiceManagementClient
    {
        #region public members

        public override string ToString()
        {
            // Text of the dental unit itself. The same string is written into every
            // DentalUnit_DUMC column, so it is also the value the configuration relations join on.
            return m_DentalUnit.ToString();
        }
        #region int

        /// <summary>
        /// One logger for the type, also reached through the class name by the handlers and the
        /// finalizer.
        /// </summary>
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        #region const
        /// <summary>
        /// Milliseconds the one-shot response timer allows, so 10000 gives each request ten
        /// seconds. Incoming message-stack data re-arms it, and StartLiveLog and StopLiveLog pass
        /// it directly to AwaitResponse as their wait limit.
        /// </summary>
        private const int MaxResponseTime = 10000;
        /// <summary>
        /// Port used when a connect on FtpPortDefault throws FtpIOException, and again when
        /// changing into a subfolder fails on the first connection.
        /// </summary>
        private const int FtpPortIntego = 49412;
        private const int FtpPortDefault = 0;
        private UnitConfigurationProtocolClient m_UnitConfigurationProtocolClient;
        private ServiceMessagesProtocolClient m_ServiceMessagesProtocolClient;
        private DentalUnitNetworkDevice m_DentalUnit;
        /// <summary>
        /// The one TCP client handed to both protocol clients in the constructor, so opening or
        /// closing it affects service messages and unit configuration together.
        /// </summary>
        private TcpIpClient m_TcpIpClient = new TcpIpClient(DucpServicePort.DuMC_Service, true);
        /// <summary>
        /// Model id from the last message-stack or live-log reply; ProcessMessage writes it into
        /// the DentalUnitType_DUMC column.
        /// </summary>
        private byte m_DentalUnitType;
        /// <summary>
        /// Shared by every request. Its Operation, TaskState and TaskResult are the only record of
        /// what is running, and its state changes are forwarded through TaskStateChanged.
        /// </summary>
        private ServiceManagementTask m_CurrentTask;
        /// <summary>
        /// Signalled by the connection handler when the link reaches Closed or OpenTcpIp, so
        /// Connect and Disconnect both wait on it.
        /// </summary>
        private AutoResetEvent m_TcpIpClientDisConnected = new AutoResetEvent(false);
        /// <summary>
        /// Set by the completion handler of a background FTP fetch started by an extended request;
        /// the extended request waits on it.
        /// </summary>
        private AutoResetEvent m_EasyTouchLogFilesReceived = new AutoResetEvent(false);
        /// <summary>
        /// Woken by the response handlers and by HandleResponseTimeout; a connection loss wakes it
        /// through the timer. AwaitResponse tells a real reply from a timeout through
        /// m_ResponseTimeout.
        /// </summary>
        private AutoResetEvent m_ResponseReceived = new AutoResetEvent(false);
        /// <summary>
        /// Replaced by each FTP fetch; Cancel aborts whichever instance is stored here.
        /// </summary>
        private FtpClient LogFtpClient;
        /// <summary>
        /// Read by the live-log handler and written by start, stop, pause and resume, which can run
        /// on different threads; false makes the handler drop incoming live-log data.
        /// </summary>
        private volatile bool m_ProcessLiveLog;
        /// <summary>
        /// True once the response timer has fired. The handlers then drop replies that arrive late,
        /// and AwaitResponse reports ResponseTimeout.
        /// </summary>
        private volatile bool m_ResponseTimeout;
        /// <summary>
        /// One-shot timer. Each request arms it with Change(MaxResponseTime, Infinite), and each
        /// handled reply stops it with Change(Infinite, Infinite).
        /// </summary>
        private System.Threading.Timer m_ResponseTimer;
        /// <summary>
        /// Last results built by the handlers, kept between calls. The synchronous methods return
        /// these fields, and the completed events carry them.
        /// </summary>
        private DataSet m_UnitConfiguration;
        private DataSet m_MessageStack;
        private bool m_IsCanLogFetch;
        /// <summary>
        /// Percent of the file list already passed in the current pass. LogFtp_FileTransferStatus
        /// adds the share of the current file to it.
        /// </summary>
        private double m_LogFileTransferPercentage;
        /// <summary>
        /// Number of names to fetch, fixed at the first listing. It is the divisor in both percent
        /// calculations.
        /// </summary>
        private int m_FetchingCanLogFilesCount;
        /// <summary>
        /// Only reset in CanLog mode; it decides whether a synchronous fetch reports that no CAN
        /// log files were found.
        /// </summary>
        private bool m_AnyLogFileFetched;
        /// <summary>
        /// Each *AsyncRunning flag is set by its Async wrapper before queueing and cleared by the
        /// worker at the end. While the flag is set, the worker raises its completed event and
        /// returns null instead of its result.
        /// </summary>
        private bool m_GetMessageStackAsyncRunning;
        private bool m_StartLiveLogAsyncRunning;
        private bool m_StopExtendedLiveLogAsyncRunning;
        private bool m_StopLiveLogAsyncRunning;
        private bool m_GetUnitConfigurationAsyncRunning;
        private bool m_GetEasyTouchLogFilesAsyncRunning;
        /// <summary>
        /// Last FilesPercent seen by the status handler. It is not reset between files or fetches.
        /// </summary>
        private short m_LastFilesPercent;
        #endregion
        #endregion
        /// <summary>
        /// Wires everything once. The timer starts unarmed, both protocol clients send
        /// asynchronously over the shared TCP client, and their events plus the TCP state event
        /// feed the response handling below.
        /// </summary>
        public ServiceManagementClient(DentalUnitNetworkDevice dentalUnit)
        {
            #region Xceed Licenser

            // Both Xceed components are licensed before any FTP client is created in
            // GetEasyTouchLogFiles.
            Xceed.Ftp.Licenser.LicenseKey = "XCEED-FTP-LICENSE-KEY";
            Xceed.Zip.Licenser.LicenseKey = "XCEED-ZIP-LICENSE-KEY";

            #endregion 

            m_DentalUnit = dentalUnit;
            // No due time is given, so the timer stays idle until a request arms it.
            m_ResponseTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.HandleResponseTimeout));

            m_CurrentTask = new ServiceManagementTask(this);
            m_CurrentTask.TaskStateChanged += new EventHandler<TaskStateChangedEventArgs>(m_CurrentTask_TaskStateChanged);

            // The TCP state event is the only connection source subscribed; its handler passes
            // each change on to both protocol-specific handlers.
            m_TcpIpClient.ConnectionStateChanged += new EventHandler<ConnectionStateChangedEventArgs>(m_TcpIpClient_ConnectionStateChanged);

            m_ServiceMessagesProtocolClient = new ServiceMessagesProtocolClient(m_TcpIpClient);
            // With SendAsync set, replies are taken only through the events wired below, not from
            // the Send calls.
            m_ServiceMessagesProtocolClient.SendAsync = true;
            m_ServiceMessagesProtocolClient.ErrorReceived += new EventHandler<ServiceMessagesErrorEventArgs>(m_ServiceMessagesProtocolClient_ErrorReceived);
            m_ServiceMessagesProtocolClient.MessageStackReceived += new EventHandler<ServiceMessagesMessageStackEventArgs>(m_ServiceMessagesProtocolClient_MessageStackReceived);

            // This data event is used only to push out the message-stack deadline.
            m_ServiceMessagesProtocolClient.DataReceived += new EventHandler(m_ServiceMessagesProtocolClient_DataReceived);

            m_ServiceMessagesProtocolClient.LiveLogReceived += new EventHandler<ServiceMessagesLiveLogEventArgs>(m_ServiceMessagesProtocolClient_LiveLogReceived);

            m_UnitConfigurationProtocolClient = new UnitConfigurationProtocolClient(m_TcpIpClient);
            m_UnitConfigurationProtocolClient.SendAsync = true;
            m_UnitConfigurationProtocolClient.NodesReceived += new EventHandler<UnitConfigurationNodesEventArgs>(m_UnitConfigurationProtocolClient_NodesReceived);
            m_UnitConfigurationProtocolClient.FirmwareReceived += new EventHandler<UnitConfigurationFirmwareEventArgs>(m_UnitConfigurationProtocolClient_FirmwareReceived);
        }

        /// <summary>
        /// Only logs. The empty catch keeps a logging failure from escaping the finalizer thread,
        /// where an unhandled exception would end the process.
        /// </summary>
        ~ServiceManagementClient()
        {
            try
            {
                ServiceManagementClient.Log.WriteEntry(null, AppLogEntryType.Debug, "ServiceManagementClient recycled");
            }
            catch { }
        }

        /// <summary>
        /// True while either protocol client reports a protocol error.
        /// </summary>
        public bool ProtocolError { get { return (m_ServiceMessagesProtocolClient.ProtocolError | m_UnitConfigurationProtocolClient.ProtocolError); } }

        public ServiceManagementTaskState TaskState
        {
            get { return m_CurrentTask.TaskState; }
        }
        public string TaskStateLocalized
        {
            get
            {
                switch (m_CurrentTask.TaskState)
                {


                    case ServiceManagementTaskState.StandBy:
                        return Properties.Resources.TaskState_StandBy;
                    case ServiceManagementTaskState.ResponseTimeout:
                        return Properties.Resources.TaskState_ResponseTimeout;
                    case ServiceManagementTaskState.CloseConnection:
                        return Properties.Resources.TaskState_CloseConnection;
                    case ServiceManagementTaskState.OpenConnection:
                        return Properties.Resources.TaskState_OpenConnection;
                    case ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested:
                        return Properties.Resources.TaskState_GetUnitConfigurationFirmwareRequested;
                    case ServiceManagementTaskState.GetUnitConfigurationFirmwareFinished:
                        return Properties.Resources.TaskState_GetUnitConfigurationFirmwareFinished;
                    case ServiceManagementTaskState.GetUnitConfigurationNodesRequested:
                        return Properties.Resources.TaskState_GetUnitConfigurationNodesRequested;
                    case ServiceManagementTaskState.GetUnitConfigurationInterrupted:
                        return Properties.Resources.TaskState_GetUnitConfigurationInterrupted;
                    case ServiceManagementTaskState.GetUnitConfigurationFinished:
                        return Properties.Resources.TaskState_GetUnitConfigurationFinished;
                    case ServiceManagementTaskState.GetMessageStackRequested:
                        return Properties.Resources.TaskState_GetMessageStackRequested;
                    case ServiceManagementTaskState.GetMessageStackInterrupted:
                        return Properties.Resources.TaskState_GetMessageStackInterrupted;
                    case ServiceManagementTaskState.GetMessageStackFinished:
                        return Properties.Resources.TaskState_GetMessageStackFinished;
                    case ServiceManagementTaskState.GetLogFilesFinished:
                        return Properties.Resources.TaskState_GetLogFilesFinished;
                    case ServiceManagementTaskState.GetLogFilesInterrupted:
                        return Properties.Resources.TaskState_GetLogFilesInterrupted;
                    case ServiceManagementTaskState.GetLogFilesRequested:
                        return Properties.Resources.TaskState_GetLogFilesRequested;
                    case ServiceManagementTaskState.LiveLogStartRequested:
                        return Properties.Resources.TaskState_LiveLogStartRequested;
                    case ServiceManagementTaskState.LiveLogStopRequested:
                        return Properties.Resources.TaskState_LiveLogStopRequested;
                    case ServiceManagementTaskState.LiveLogStopFinished:
                        return Properties.Resources.TaskState_LiveLogStopFinished;
                    case ServiceManagementTaskState.LiveLogRunning:
                        return Properties.Resources.TaskState_LiveLogRunning;
                    case ServiceManagementTaskState.LiveLogPause:
                        return Properties.Resources.TaskState_LiveLogPause;
                    case ServiceManagementTaskState.LiveLogInterrupted:
                        return Properties.Resources.TaskState_LiveLogInterrupted;
                    case ServiceManagementTaskState.ReadingServiceXMLFile:
                        return Properties.Resources.TaskState_ReadingServiceXMLFile;
                    case ServiceManagementTaskState.ReadingServiceXMLFileFinished:
                        return Properties.Resources.TaskState_ReadingServiceXMLFileFinished;
                    case ServiceManagementTaskState.ReadingServiceXMLFileErroneous:
                        return Properties.Resources.TaskState_ReadingServiceXMLFileErroneous;
                    default:
                        // An enum value without a case falls back to its name in brackets instead
                        // of a resource text.
                        return "[Unknown task state: " + m_CurrentTask.TaskState.ToString() + "]";
                }
            }
        }
        public ServiceManagementTaskResult TaskResult
        {
            get { return m_CurrentTask.TaskResult; }
        }
        public string TaskResultLocalized
        {
            get
            {
                switch (m_CurrentTask.TaskResult)
                {

                    case ServiceManagementTaskResult.InProgress:
                        return Properties.Resources.TaskResult_InProgress;
                    case ServiceManagementTaskResult.Succeeded:
                        return Properties.Resources.TaskResult_Succeeded;
                    case ServiceManagementTaskResult.Error:
                        return Properties.Resources.TaskResult_Error;
                    default:
                        return "[Unknown task result: " + m_CurrentTask.TaskResult.ToString() + "]";
                }
            }
        }

        /// <summary>
        /// Reported by the shared TCP client, so it covers both protocols at once.
        /// </summary>
        public EndpointConnectionState ConnectionState
        {
            get { return this.m_TcpIpClient.ConnectionState; }
        }
        public string ConnectionStateLocalized
        {
            get { return this.m_TcpIpClient.ConnectionStateLocalizedString; }
        }
        public DentalUnitNetworkDevice DentalUnit
        {
            get { return m_DentalUnit; }
        }
        #region Methods

        #region private
        internal void GetExtendedMessageStackAsync(DirectoryInfo rootDirectory)
        {
            // The busy check runs on the caller's thread, so a busy client throws here instead of
            // inside the pool worker.
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            // The worker reports its end through GetExtendedMessageStackCompleted, raised at the
            // end of the private overload.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.GetExtendedMessageStack(rootDirectory, true); }));
        }
        public void GetUnitConfigurationAsync()
        {
            // Besides StandBy, the two finished states are accepted because nested macros leave
            // the task there until their owning operation cleans up. GetUnitConfiguration repeats
            // this check and also accepts ResponseTimeout.
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.GetMessageStackFinished &&
                 m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogStopFinished)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            // Set before queueing, so the worker raises GetUnitConfigurationCompleted instead of
            // returning the data.
            m_GetUnitConfigurationAsyncRunning = true;

            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.GetUnitConfiguration(); }));
        }
        #endregion
        #region internal

        internal void StartExtendedLiveLogAsync()
        {
            // Operation is set while the task is still idle, so the extended run owns the task. As
            // with the other nested operations, the RunLiveLog set inside StartLiveLog leaves this
            // value in place, so StopLiveLog skips its cleanup and StopExtendedLiveLog does it.
            m_CurrentTask.Operation = ServiceManagementOperation.RunExtendedLiveLog;
            this.StartLiveLogAsync();
        }
        internal void StopExtendedLiveLogAsync(DirectoryInfo rootDirectory)
        {
            // Stopping is allowed while running, while paused, or after a connection loss marked
            // the log interrupted.
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogRunning &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogPause &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogInterrupted)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            m_StopExtendedLiveLogAsyncRunning = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.StopExtendedLiveLog(rootDirectory); }));
        }
        internal void PauseLiveLog()
        {
            // No stop is sent, so the link stays open; live-log data received from now on is
            // dropped until ResumeLiveLog.
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogRunning)
            {
                this.m_ProcessLiveLog = false;
                m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogPause;
            }
        }
        internal void ResumeLiveLog()
        {
            // Only a paused log resumes. Data dropped during the pause is not replayed.
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogPause)
            {
                this.m_ProcessLiveLog = true;
                m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogRunning;
            }
        }

        /// <summary>
        /// Checked between files by the FTP loop, and read by GetCanLogFiles when raising its
        /// completed event. Nothing in this class sets it back to false.
        /// </summary>
        private bool m_Cancel = false;

        internal bool Cancel
        {
            get { return m_Cancel; }
            set
            {
                m_Cancel = value;
                if (m_Cancel)
                {
                    if (LogFtpClient != null)
                    {
                        // Abort runs on a separate task, so the setter returns without waiting for
                        // the FTP client.
                        new Task(() => LogFtpClient.Abort()).Start();
                    }
                }
            }
        }

        #endregion

        #endregion

        #region Events
        #region internal
        internal event EventHandler<GetExtendedMessageStackCompletedEventArgs> GetExtendedMessageStackCompleted;
        internal event EventHandler<GetCanLogFilesProgressChangedEventArgs> SaveCanLogFilesProgressChanged;
        internal event EventHandler<GetCanLogFilesCompletedEventArgs> GetCanLogFilesCompleted;
        #endregion
        #region public
        /// <summary>
        /// Each completed event is raised on the thread that ran the request, after the task has
        /// returned to StandBy or been left to its owning operation.
        /// </summary>
        public event EventHandler<GetMessageStackCompletedEventArgs> GetMessageStackCompleted;
        /// <summary>
        /// The Updated events are raised from the protocol handlers with each newly built data set,
        /// before the waiting request wakes.
        /// </summary>
        internal event EventHandler<MessageStackUpdatedEventArgs> MessageStackUpdated;

        public event EventHandler<GetUnitConfigurationCompletedEventArgs> GetUnitConfigurationCompleted;
        internal event EventHandler<UnitConfigurationUpdatedEventArgs> UnitConfigurationUpdated;

        internal event EventHandler<AsyncCompletedEventArgs> StartLiveLogCompleted;
        internal event EventHandler<GetExtendedMessageStackCompletedEventArgs> StopExtendedLiveLogCompleted;
        internal event EventHandler<GetMessageStackCompletedEventArgs> StopLiveLogCompleted;
        internal event EventHandler<MessageStackUpdatedEventArgs> LiveLogUpdated;

        internal event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;
        internal event EventHandler ConnectionStateChanged;
        #endregion
        #endregion

        #endregion
        #region private members

        #region connection management
        /// <summary>
        /// Opens the link only from Closed; an already open link is reused, which lets nested
        /// requests call Connect again without reopening it. The result is read from the final
        /// state, so a wait that ran out still returns false.
        /// </summary>
        private bool Connect()
        {
            if (m_TcpIpClient.ConnectionState == EndpointConnectionState.Closed)
            {
                // Reset first so a signal left over from an earlier change can't end this wait
                // early.
                m_TcpIpClientDisConnected.Reset();

                // Set before opening, so listeners see OpenConnection while the link comes up. The
                // state stays there after a successful open, which is why GetMessageStack accepts
                // it.
                m_CurrentTask.TaskState = ServiceManagementTaskState.OpenConnection;
                m_TcpIpClient.OpenAsync(IPAddress.Parse(m_DentalUnit.IpAddress), 1);

                // Waits at most 100 * 1000 ms, that is 100 s. The wait result is ignored because
                // the state check below decides.
                m_TcpIpClientDisConnected.WaitOne(100 * 1000);
            }
            if (m_TcpIpClient.ConnectionState != EndpointConnectionState.OpenTcpIp)
                return false;

            return true;
        }
        /// <summary>
        /// Mirror of Connect. It closes only an open link and returns true only when the client
        /// ends up Closed. A state such as Failed is not closed here and yields false.
        /// </summary>
        private bool Disconnect()
        {
            if (m_TcpIpClient.ConnectionState == EndpointConnectionState.OpenTcpIp)
            {
                m_TcpIpClientDisConnected.Reset();
                m_CurrentTask.TaskState = ServiceManagementTaskState.CloseConnection;
                m_TcpIpClient.CloseAsync();
                m_TcpIpClientDisConnected.WaitOne(100 * 1000);
            }

            if (m_TcpIpClient.ConnectionState != EndpointConnectionState.Closed)
                return false;

            return true;
        }
        /// <summary>
        /// Runs for every state change of the shared TCP client. Both Closed and OpenTcpIp release
        /// a pending Connect or Disconnect.
        /// </summary>
        private void m_TcpIpClient_ConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            if (m_TcpIpClient.ConnectionState == EndpointConnectionState.Closed)
            {
                m_TcpIpClientDisConnected.Set();
            }
            if (m_TcpIpClient.ConnectionState == EndpointConnectionState.OpenTcpIp)
            {
                m_TcpIpClientDisConnected.Set();
            }


            // Raised before the protocol handlers below adjust the task, so listeners still see
            // the task state from before this change.
            if (this.ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, EventArgs.Empty);
            }

            // Both handlers get every change. Each reads its own client's state and only touches
            // the task states of its protocol.
            m_ServiceMessagesProtocolClient_ConnectionStateChanged(sender, e);
            m_UnitConfigurationProtocolClient_ConnectionStateChanged(sender, e);
        }
        #endregion
        #region Service messages get extended stack "macro"
        private void GetExtendedMessageStackAsync()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { GetExtendedMessageStack(true); }));
        }
        /// <summary>
        /// Creates a default ExtendedMessageStack for its ResultDirectory, runs the full sequence
        /// there and copies the two data sets onto it. The log files land in that directory, and
        /// the object returned is the default one, not the one built by the private overload.
        /// </summary>
        public ExtendedMessageStack GetExtendedMessageStack(bool includeEasyTouchLogFiles = true)
        {
            ExtendedMessageStack extendedMessageStack = new ExtendedMessageStack();
            ExtendedMessageStack result = GetExtendedMessageStack(extendedMessageStack.ResultDirectory, includeEasyTouchLogFiles);
            extendedMessageStack.ServiceMessages = result.ServiceMessages;
            extendedMessageStack.UnitConfiguration = result.UnitConfiguration;
            return extendedMessageStack;
        }
        /// <summary>
        /// Holds the task under GetExtendedMessageStack while it runs three jobs. The FTP fetch of
        /// *.log files runs on a pool thread. The message stack and then the unit configuration run
        /// over the TCP link, one after the other, since they share one response event.
        /// </summary>
        private ExtendedMessageStack GetExtendedMessageStack(DirectoryInfo rootDirectory, bool includeEasyTouchLogFiles = true)
        {
            m_CurrentTask.Operation = ServiceManagementOperation.GetExtendedMessageStack;
            ExtendedMessageStack extendedMessageStack = new ExtendedMessageStack(rootDirectory, m_DentalUnit);
            bool LogFilesSuccess = false;
            if (Connect())
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
                if (includeEasyTouchLogFiles)
                {
                    // Subscribed before the fetch starts so its completion can't be missed; the
                    // handler only sets m_EasyTouchLogFilesReceived.
                    this.GetEasyTouchLogFilesCompleted += new EventHandler<AsyncCompletedEventArgs>(ServiceManagementClient_GetEasyTouchLogFilesCompleted);
                    GetEasyTouchLogFilesAsync(extendedMessageStack.ResultDirectory, "*.log");
                }
                // Entered with the state at OpenConnection, left there by Connect, which
                // GetMessageStack accepts. It ends at GetMessageStackFinished or ResponseTimeout,
                // and GetUnitConfiguration accepts both.
                extendedMessageStack.ServiceMessages = GetMessageStack();
                extendedMessageStack.UnitConfiguration = GetUnitConfiguration();
                if (includeEasyTouchLogFiles)
                {
                    // Waits up to 1000 * 1000 ms, i.e. 1000 s. Only running out of time makes
                    // LogFilesSuccess false, since the completion event is raised whether or not
                    // the files arrived.
                    LogFilesSuccess = m_EasyTouchLogFilesReceived.WaitOne(1000 * 1000);
                    m_EasyTouchLogFilesReceived.Reset();
                    // Unsubscribed so a later extended request gets only its own completion.
                    this.GetEasyTouchLogFilesCompleted -= ServiceManagementClient_GetEasyTouchLogFilesCompleted;
                }
            }
            // A null data set, or log files that did not finish in time, marks the whole run as
            // Error. A failed Connect requests nothing, so with includeEasyTouchLogFiles it always
            // ends in Error.
            if (extendedMessageStack.ServiceMessages == null || extendedMessageStack.UnitConfiguration == null || (includeEasyTouchLogFiles && !LogFilesSuccess))
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
            }
            else
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
            }
            // Operation only changes from or to NOP, so GetMessageStack and GetUnitConfiguration
            // keep GetExtendedMessageStack and leave this cleanup to it. It runs only if Operation is
            // still GetExtendedMessageStack, not the SaveCanLogFiles of a caller.
            if (m_CurrentTask.Operation == ServiceManagementOperation.GetExtendedMessageStack)
            {
                Disconnect();
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }
            // Raised for every caller, including the nested call from GetCanLogFiles.
            if (this.GetExtendedMessageStackCompleted != null)
            {
                this.GetExtendedMessageStackCompleted(this, new GetExtendedMessageStackCompletedEventArgs(extendedMessageStack));
            }
            return extendedMessageStack;
        }

        private void ServiceManagementClient_GetEasyTouchLogFilesCompleted(object sender, AsyncCompletedEventArgs e)
        {
            m_EasyTouchLogFilesReceived.Set();
        }
        #endregion
        #region Service messages get message stack
        /// <summary>
        /// Only from StandBy. The synchronous method also accepts OpenConnection for callers that
        /// opened the link first.
        /// </summary>
        public void GetMessageStackAsync()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            m_GetMessageStackAsyncRunning = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.GetMessageStack(); }));
        }
        /// <summary>
        /// Sends one request and waits with no limit; the response timer bounds the wait, since its
        /// callback signals m_ResponseReceived after 10 s without data. Returns the stored
        /// m_MessageStack, or null when run through GetMessageStackAsync or when Connect fails.
        /// </summary>
        public DataSet GetMessageStack()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.OpenConnection)
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);
            }

            if (!Connect())
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                return null;
            }

            m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
            m_CurrentTask.Operation = ServiceManagementOperation.GetMessageStack;
            // The flag is cleared and the timer armed before sending, so even an immediate reply
            // finds a fresh timer to stop.
            m_ResponseTimeout = false;
            m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
            m_CurrentTask.TaskState = ServiceManagementTaskState.GetMessageStackRequested;

            m_ServiceMessagesProtocolClient.SendGetMessageStack();

            // Timeout.Infinite relies on something else to signal the event: the message handler,
            // or the timer, which a connection loss can also fire at once.
            bool ok = AwaitResponse(ServiceManagementTaskState.GetMessageStackFinished, Timeout.Infinite);
            m_CurrentTask.TaskResult = ok ? ServiceManagementTaskResult.Succeeded : ServiceManagementTaskResult.Error;
            // Cleanup happens only when this call owns the task. Inside a macro the state stays at
            // GetMessageStackFinished or ResponseTimeout for the next step.
            if (m_CurrentTask.Operation == ServiceManagementOperation.GetMessageStack)
            {
                Disconnect();
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }

            // An async caller gets the data through the event and null as the return value.
            if (m_GetMessageStackAsyncRunning)
            {
                m_GetMessageStackAsyncRunning = false;
                if (this.GetMessageStackCompleted != null)
                {
                    this.GetMessageStackCompleted(this, new GetMessageStackCompletedEventArgs(m_MessageStack));
                }
            }
            else
                return m_MessageStack;

            return null;
        }
        #endregion
        #region Service messages get CAN log files
        /// <summary>
        /// Only from StandBy. Progress is reported through SaveCanLogFilesProgressChanged and the
        /// end through GetCanLogFilesCompleted.
        /// </summary>
        internal void SaveCanLogFilesAsync(DirectoryInfo rootDirectory, DateTime? from = null, DateTime? until = null)
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.GetCanLogFiles(rootDirectory, from, until); }));
        }

        /// <summary>
        /// Runs an extended message stack into the directory first, then fetches the CanLog folder
        /// synchronously into the same ResultDirectory, filtered by date. The order matters: the
        /// inner call waits for its background fetch, which clears
        /// m_GetEasyTouchLogFilesAsyncRunning, so this second fetch takes the synchronous exit and
        /// returns its own success.
        /// </summary>
        private void GetCanLogFiles(DirectoryInfo directory, DateTime? from = null, DateTime? until = null)
        {
            m_CurrentTask.Operation = ServiceManagementOperation.SaveCanLogFiles;
            ExtendedMessageStack extendedMessageStack = null;
            if (Connect())
            {
                extendedMessageStack = GetExtendedMessageStack(directory, true);
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
                m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesRequested;
                // The pattern *.*, the CanLog subfolder and the date bounds switch the fetch into
                // CanLog mode with filtering and progress events.
                bool LogFilesSuccess = GetEasyTouchLogFiles(extendedMessageStack.ResultDirectory, "*.*", "CanLog", from, until);

                if (LogFilesSuccess)
                {
                    m_CurrentTask.TaskResult = ServiceManagementTaskResult.Succeeded;
                    m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesFinished;
                }
                else
                {
                    m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                    m_CurrentTask.TaskState = ServiceManagementTaskState.GetLogFilesInterrupted;
                }
            }
            else
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
            }
            // The inner GetExtendedMessageStack keeps Operation at SaveCanLogFiles, so this cleanup
            // runs here.
            if (m_CurrentTask.Operation == ServiceManagementOperation.SaveCanLogFiles)
            {
                Disconnect();
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }

            if (this.GetCanLogFilesCompleted != null)
            {
                // When Cancel is set, listeners get null instead of event args.
                this.GetCanLogFilesCompleted(this, Cancel ? null : new GetCanLogFilesCompletedEventArgs(extendedMessageStack));
            }

        }
        #endregion
        #region Service messages live log
        private void StartExtendedLiveLog()
        {
            m_CurrentTask.Operation = ServiceManagementOperation.RunExtendedLiveLog;
            this.StartLiveLog();
        }
        /// <summary>
        /// The worker reports through StartLiveLogCompleted, with an error set when the log did not
        /// start.
        /// </summary>
        private void StartLiveLogAsync()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            m_StartLiveLogAsyncRunning = true;

            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.StartLiveLog(); }));
        }
        /// <summary>
        /// Sends the start request and waits at most MaxResponseTime directly, without arming the
        /// response timer. The reply comes through ErrorReceived with NoError. m_ProcessLiveLog
        /// takes the wait result, so live data is processed from the moment the start is confirmed.
        /// </summary>
        private void StartLiveLog()
        {
            Exception error = null;
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            if (Connect())
            {
                m_CurrentTask.Operation = ServiceManagementOperation.RunLiveLog;
                m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogStartRequested;
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
                m_ResponseTimeout = false;
                m_ServiceMessagesProtocolClient.SendStartLiveLog();
                // On success AwaitResponse moves the state to LiveLogRunning, which the live-log
                // handler requires before it accepts data.
                bool result = AwaitResponse(ServiceManagementTaskState.LiveLogRunning, MaxResponseTime);
                this.m_ProcessLiveLog = result;
            }
            else
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                error = new Exception();
            }

            // Covers both a failed Connect and an unconfirmed start. The link is closed, the task
            // returns to StandBy, and an exception object marks the failure for the completed
            // event.
            if (this.m_ProcessLiveLog == false)
            {
                Disconnect();
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                error = new Exception();
            }

            if (m_StartLiveLogAsyncRunning)
            {
                m_StartLiveLogAsyncRunning = false;
                if (this.StartLiveLogCompleted != null)
                {
                    // The Exception carries no message; only its presence tells listeners that the
                    // start failed.
                    this.StartLiveLogCompleted(this, new AsyncCompletedEventArgs(error, false, null));
                }
            }
        }
        /// <summary>
        /// Stops the log while the *.log files are fetched in the background, then reads the unit
        /// configuration. StopLiveLog leaves the state at LiveLogStopFinished or ResponseTimeout,
        /// because RunExtendedLiveLog owns the task, and GetUnitConfiguration accepts both.
        /// </summary>
        private ExtendedMessageStack StopExtendedLiveLog(DirectoryInfo rootDirectory)
        {
            ExtendedMessageStack extendedMessageStack = new ExtendedMessageStack(rootDirectory, m_DentalUnit);

            this.GetEasyTouchLogFilesCompleted += new EventHandler<AsyncCompletedEventArgs>(ServiceManagementClient_GetEasyTouchLogFilesCompleted);
            GetEasyTouchLogFilesAsync(extendedMessageStack.ResultDirectory, "*.log");
            extendedMessageStack.ServiceMessages = StopLiveLog();
            extendedMessageStack.UnitConfiguration = GetUnitConfiguration();
            Log.WriteEntry(this, AppLogEntryType.Debug, "Wait for ftp");
            // Unlike the 1000 s wait in GetExtendedMessageStack, this wait has no limit. It ends
            // only when the background fetch raises its completion event.
            m_EasyTouchLogFilesReceived.WaitOne();
            m_EasyTouchLogFilesReceived.Reset();
            Log.WriteEntry(this, AppLogEntryType.Debug, "ftp ok!");
            this.GetEasyTouchLogFilesCompleted -= ServiceManagementClient_GetEasyTouchLogFilesCompleted;

            // Cleanup runs here unconditionally, because this method owns the extended live-log
            // run.
            Disconnect();
            m_CurrentTask.Operation = ServiceManagementOperation.NOP;
            m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;

            if (m_StopExtendedLiveLogAsyncRunning)
            {
                m_StopExtendedLiveLogAsyncRunning = false;
                if (this.StopExtendedLiveLogCompleted != null)
                {
                    this.StopExtendedLiveLogCompleted(this, new GetExtendedMessageStackCompletedEventArgs(extendedMessageStack));
                }
            }
            return extendedMessageStack;
        }
        /// <summary>
        /// Same state rule as StopExtendedLiveLogAsync. StopLiveLogCompleted carries the data set
        /// the live-log handler merged into.
        /// </summary>
        private void StopLiveLogAsync()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogRunning &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogPause &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogInterrupted)
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);

            m_StopLiveLogAsyncRunning = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.StopLiveLog(); }));
        }
        /// <summary>
        /// Sends the stop and waits at most MaxResponseTime for ErrorReceived to confirm it.
        /// Processing ends whatever the outcome. Returns m_MessageStack, the data set the live-log
        /// handler has been merging into, unless run through StopLiveLogAsync.
        /// </summary>
        private DataSet StopLiveLog()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogRunning &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogPause &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogInterrupted)
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);
            }
            m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogStopRequested;
            m_ServiceMessagesProtocolClient.SendStopLiveLog();
            bool result = AwaitResponse(ServiceManagementTaskState.LiveLogStopFinished, MaxResponseTime);
            m_CurrentTask.TaskResult = result ? ServiceManagementTaskResult.Succeeded : ServiceManagementTaskResult.Error;
            // Cleared only after the wait, so live data that arrives while the stop is pending is
            // still processed.
            m_ProcessLiveLog = false;
            if (m_CurrentTask.Operation == ServiceManagementOperation.RunLiveLog)
            {
                Disconnect();
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }

            if (m_StopLiveLogAsyncRunning)
            {
                m_StopLiveLogAsyncRunning = false;
                if (this.StopLiveLogCompleted != null)
                {
                    this.StopLiveLogCompleted(this, new GetMessageStackCompletedEventArgs(m_MessageStack));
                }
            }
            else
                return m_MessageStack;

            return null;
        }
        /// <summary>
        /// Each data chunk that arrives while a message stack is pending moves the deadline another
        /// 10 s out. A long transfer is therefore bounded by the gaps between chunks, not by its
        /// total time.
        /// </summary>
        private void m_ServiceMessagesProtocolClient_DataReceived(object sender, EventArgs e)
        {
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.GetMessageStackRequested)
            {
                m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Data outside LiveLogRunning is logged as a handshake error and dropped; this includes
        /// data that arrives while paused or stopping.
        /// </summary>
        private void m_ServiceMessagesProtocolClient_LiveLogReceived(object sender, ServiceMessagesLiveLogEventArgs e)
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogRunning)
            {
                ServiceManagementClient.Log.WriteEntry(this, AppLogEntryType.Warning, "Protocol handshake error: LiveLog message received while LiveLog not running.");
                return;
            }
            if (m_ProcessLiveLog)
            {
                try
                {
                    m_DentalUnitType = e.Data.DeviceModelID;
                    DataSet messageStack = this.ProcessMessage(e.MessageStream);
                    // The first batch is copied so later merges don't change the set handed to
                    // listeners. Later batches go through Merge, and because ProcessMessage
                    // removed the Message primary key, their rows are appended rather than
                    // matched.
                    if (m_MessageStack == null)
                        m_MessageStack = messageStack.Copy();
                    else
                        m_MessageStack.Merge(messageStack);

                    // Listeners get only the newest batch, not the accumulated set.
                    if (LiveLogUpdated != null)
                    {
                        LiveLogUpdated(this, new MessageStackUpdatedEventArgs(messageStack));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than thrown, so an exception does not propagate
                    // into the protocol client that raised the event.
                    ServiceManagementClient.Log.WriteEntry(this, AppLogEntryType.Error, "Unhandled exception: " + ex.ToString());
                }
            }
        }
        #endregion
        #region m_ServiceMessagesProtocolClient event handlers
        /// <summary>
        /// Serves as the acknowledgement for live-log start and stop. A reply after a timeout is
        /// ignored. Any other reply stops the timer, but only NoError in one of the two requested
        /// states signals the waiter; an error result leaves StartLiveLog or StopLiveLog to run
        /// into its MaxResponseTime limit.
        /// </summary>
        private void m_ServiceMessagesProtocolClient_ErrorReceived(object sender, ServiceMessagesErrorEventArgs e)
        {
            if (m_ResponseTimeout)
                return;
            m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DUCPServiceMessagesResponseErrorCommandResult result = e.Error.CommandResult;
            if (result != DUCPServiceMessagesResponseErrorCommandResult.NoError)
                return;

            switch (m_CurrentTask.TaskState)
            {
                default:
                    break;
                case ServiceManagementTaskState.LiveLogStartRequested:
                    m_ResponseReceived.Set();
                    break;
                case ServiceManagementTaskState.LiveLogStopRequested:
                    m_ResponseReceived.Set();
                    break;
            }
        }
        /// <summary>
        /// Reads the protocol client's own state rather than the event args. Failed and CloseTcpIp
        /// stop the timer and mark pending work as interrupted. A reopen re-arms the timer for
        /// interrupted work. Closed returns interrupted work to StandBy, or wakes a message stack
        /// request that still waits as a timeout does.
        /// </summary>
        private void m_ServiceMessagesProtocolClient_ConnectionStateChanged(object sender, EventArgs e)
        {
            switch (m_ServiceMessagesProtocolClient.ConnectionState)
            {
                default:
                    break;
                #region open
                case EndpointConnectionState.OpenTcpIp:
                    {
                        switch (m_CurrentTask.TaskState)
                        {
                            // After a reconnect the interrupted request gets a fresh 10 s window;
                            // the state itself stays interrupted.
                            case ServiceManagementTaskState.GetMessageStackInterrupted:
                                {
                                    m_ResponseTimeout = false;
                                    m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
                                }
                                break;
                            case ServiceManagementTaskState.LiveLogInterrupted:
                                {
                                    m_ResponseTimeout = false;
                                    m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
                                }
                                break;
                        }
                    }
                    break;
                #endregion
                #region closed
                case EndpointConnectionState.Closed:
                    {
                        switch (m_CurrentTask.TaskState)
                        {
                            case ServiceManagementTaskState.GetMessageStackInterrupted:
                            case ServiceManagementTaskState.LiveLogInterrupted:
                                {
                                    // GetMessageStack still waits unless a timeout has woken it: the
                                    // timer fires at once, and GetMessageStack returns to StandBy.
                                    if (m_CurrentTask.TaskState == ServiceManagementTaskState.GetMessageStackInterrupted && !m_ResponseTimeout)
                                    {
                                        m_ResponseTimer.Change(0, Timeout.Infinite);
                                        break;
                                    }
                                    m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                #endregion
                case EndpointConnectionState.Failed:
                case EndpointConnectionState.CloseTcpIp:
                    {
                        // The timer is stopped before the state changes, so a pending deadline
                        // can't fire on top of the interruption.
                        m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        switch (m_CurrentTask.TaskState)
                        {
                            case ServiceManagementTaskState.GetMessageStackRequested:
                                {
                                    m_CurrentTask.TaskState = ServiceManagementTaskState.GetMessageStackInterrupted;
                                }
                                break;
                            case ServiceManagementTaskState.LiveLogStartRequested:
                            case ServiceManagementTaskState.LiveLogRunning:
                            case ServiceManagementTaskState.LiveLogPause:
                            case ServiceManagementTaskState.LiveLogStopRequested:
                                {
                                    m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogInterrupted;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// A reply in any other state throws, so the protocol client sees the handshake error. A
        /// NoError reply replaces m_MessageStack, with null when the unit sent no message; other
        /// results keep the previous data. The waiter is signalled in both cases.
        /// </summary>
        private void m_ServiceMessagesProtocolClient_MessageStackReceived(object sender, ServiceMessagesMessageStackEventArgs e)
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.GetMessageStackRequested)
                throw new Exception("Protocol handshake error");
            if (m_ResponseTimeout)
                return;
            m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (e.Error.CommandResult == DUCPServiceMessagesResponseErrorCommandResult.NoError)
            {
                m_DentalUnitType = e.Data.DeviceModelID;

                if (e.Data.Message == null)
                    m_MessageStack = null;
                else
                    m_MessageStack = ProcessMessage(e.MessageStream);

                if (MessageStackUpdated != null)
                {
                    MessageStackUpdated(this, new MessageStackUpdatedEventArgs(m_MessageStack));
                }
            }

            m_ResponseReceived.Set();
        }
        #endregion
        #region Unit configuration
        /// <summary>
        /// Runs two request-reply rounds over the unit-configuration protocol. The firmware round
        /// creates m_UnitConfiguration and the nodes round extends it; the nodes round runs only
        /// when the firmware reply arrived in time. Each round arms its own 10 s timer and waits
        /// without limit, as GetMessageStack does.
        /// </summary>
        public DataSet GetUnitConfiguration()
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.GetMessageStackFinished &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.LiveLogStopFinished &&
                m_CurrentTask.TaskState != ServiceManagementTaskState.ResponseTimeout)
            {
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                throw new InvalidOperationException("Another operation still running: " + m_CurrentTask.Operation);
            }

            // On a failed Connect the task is reset here, and an async caller gets
            // GetUnitConfigurationCompleted with null args.
            if (!Connect())
            {
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskResult = ServiceManagementTaskResult.Error;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                if (m_GetUnitConfigurationAsyncRunning)
                {
                    m_GetUnitConfigurationAsyncRunning = false;
                    if (this.GetUnitConfigurationCompleted != null)
                    {
                        this.GetUnitConfigurationCompleted(this, null);
                    }
                }
                return null;
            }

            m_CurrentTask.TaskResult = ServiceManagementTaskResult.InProgress;
            m_CurrentTask.Operation = ServiceManagementOperation.GetUnitConfiguration;
            m_ResponseTimeout = false;
            m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
            m_CurrentTask.TaskState = ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested;

            m_UnitConfigurationProtocolClient.SendGetFirmware();

            bool ok = AwaitResponse(ServiceManagementTaskState.GetUnitConfigurationFirmwareFinished, Timeout.Infinite);
            if (ok)
            {
                m_ResponseTimeout = false;
                // The timer is re-armed for the second round, so each reply gets its own 10 s.
                m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
                m_CurrentTask.TaskState = ServiceManagementTaskState.GetUnitConfigurationNodesRequested;

                m_UnitConfigurationProtocolClient.SendGetNodes();

                ok = AwaitResponse(ServiceManagementTaskState.GetUnitConfigurationFinished, Timeout.Infinite);
            }
            m_CurrentTask.TaskResult = ok ? ServiceManagementTaskResult.Succeeded : ServiceManagementTaskResult.Error;
            // Skipped inside the extended macros, which disconnect and reset the task themselves.
            if (m_CurrentTask.Operation == ServiceManagementOperation.GetUnitConfiguration)
            {
                Disconnect();
                m_CurrentTask.Operation = ServiceManagementOperation.NOP;
                m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
            }

            if (m_GetUnitConfigurationAsyncRunning)
            {
                m_GetUnitConfigurationAsyncRunning = false;
                if (this.GetUnitConfigurationCompleted != null)
                {
                    this.GetUnitConfigurationCompleted(this, new GetUnitConfigurationCompletedEventArgs(m_UnitConfiguration));
                }
            }
            else
                return m_UnitConfiguration;

            return null;
        }

        /// <summary>
        /// Builds a new m_UnitConfiguration from the Firmware element of the reply. The table
        /// becomes SystemConfiguration and gets the unit text, the model id and four _DUMC columns.
        /// Firmware version and serial come from the reply header: versions 3, 1 and 27 give
        /// "3.1.27". NodesCount_DUMC and OptionsCount_DUMC stay empty until the nodes reply.
        /// </summary>
        private void m_UnitConfigurationProtocolClient_FirmwareReceived(object sender, UnitConfigurationFirmwareEventArgs e)
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested)
                throw new Exception("Protocol handshake error");
            if (m_ResponseTimeout)
                return;
            m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (e.Error.CommandResult == DUCPServiceUnitConfigurationResponseErrorCommandResult.NoError)
            {
                // A response without data counts as none: the timer fires at once and the wait
                // ends as on a timeout.
                if (e.Data == null)
                {
                    m_ResponseTimer.Change(0, Timeout.Infinite);
                    return;
                }
                m_UnitConfiguration = new DataSet();
                // Rewound because the stream is read from its current position.
                e.MessageStream.Seek(0, SeekOrigin.Begin);
                XmlReader xmlReader = XmlReader.Create(e.MessageStream);
                // Each element named Firmware is handed to ReadXml, which reads that subtree into
                // the data set; other elements are passed over.
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "Firmware")
                    {
                        m_UnitConfiguration.ReadXml(xmlReader);
                    }
                }
                // Tables["Firmware"] must exist here, so the reply has to contain a Firmware
                // element.
                m_UnitConfiguration.Tables["Firmware"].TableName = "SystemConfiguration";

                AddDentalUnit(m_UnitConfiguration.Tables["SystemConfiguration"], m_DentalUnit.ToString());
                AddDentalUnitType(m_UnitConfiguration.Tables["SystemConfiguration"], e.Data.DeviceModelID);

                DataColumn serialNumber = m_UnitConfiguration.Tables["SystemConfiguration"].Columns.Add("SerialNumber_DUMC", typeof(string));
                m_UnitConfiguration.Tables["SystemConfiguration"].Columns.Add("NodesCount_DUMC", typeof(uint));
                m_UnitConfiguration.Tables["SystemConfiguration"].Columns.Add("OptionsCount_DUMC", typeof(uint));
                DataColumn firmwareVersion = m_UnitConfiguration.Tables["SystemConfiguration"].Columns.Add("FirmwareVersion_DUMC", typeof(string));
                foreach (DataRow row in m_UnitConfiguration.Tables["SystemConfiguration"].Rows)
                {
                    row[firmwareVersion] = e.Data.MajorVersion + "." + e.Data.MinorVersion + "." + e.Data.Build;
                }
                foreach (DataRow row in m_UnitConfiguration.Tables["SystemConfiguration"].Rows)
                {
                    row[serialNumber] = e.Data.DeviceSerialNo;
                }
            }

            m_ResponseReceived.Set();
        }
        /// <summary>
        /// Extends the firmware data set with node and option tables, then replaces it with a copy.
        /// It relies on the firmware round having run and on SystemConfiguration having at least
        /// one row, since the counts are written into Rows[0].
        /// </summary>
        private void m_UnitConfigurationProtocolClient_NodesReceived(object sender, UnitConfigurationNodesEventArgs e)
        {
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.GetUnitConfigurationNodesRequested)
                throw new Exception("Protocol handshake error");
            if (m_ResponseTimeout)
                return;
            m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (e.Error.CommandResult == DUCPServiceUnitConfigurationResponseErrorCommandResult.NoError)
            {
                #region Process received data
                // As in the firmware handler, a response without nodes ends the wait as on a
                // timeout.
                if (e.Data.Node == null)
                {
                    m_ResponseTimer.Change(0, Timeout.Infinite);
                    return;
                }
                DataSet nodesDataSet = new DataSet();
                e.MessageStream.Seek(0, SeekOrigin.Begin);
                XmlReader xmlReader = XmlReader.Create(e.MessageStream);
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "Nodes")
                    {
                        // ReadXml turns the nested elements into one table each, such as Node,
                        // Hardware, Software, Options and Option, linked by generated Node_Id and
                        // Options_Id columns that the code below uses.
                        nodesDataSet.ReadXml(xmlReader);
                    }
                }
                // The new tables join the firmware set so the relations below can span
                // SystemConfiguration and the node tables.
                m_UnitConfiguration.Merge(nodesDataSet);

                #region Nodes
                    if (m_UnitConfiguration.Tables["Hardware"] != null)
                    {
                        // Relations are cleared first because DataTableCollection.Remove throws
                        // for a table that still takes part in a relation. Constraints are cleared
                        // for the same reason before each removal.
                        m_UnitConfiguration.Relations.Clear();
                        m_UnitConfiguration.Tables["Node"].TableName = "SystemConfigurationNodes";
                        // Hardware and Software rows are merged into the node table on its Node_Id
                        // key, so revision and version columns can be read from node rows below.
                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].Merge(m_UnitConfiguration.Tables["Hardware"]);
                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].Merge(m_UnitConfiguration.Tables["Software"]);
                        m_UnitConfiguration.Tables["Hardware"].Constraints.Clear();
                        m_UnitConfiguration.Tables["Software"].Constraints.Clear();
                        m_UnitConfiguration.Tables.Remove("Hardware");
                        m_UnitConfiguration.Tables.Remove("Software");

                        AddDentalUnit(m_UnitConfiguration.Tables["SystemConfigurationNodes"], m_DentalUnit.ToString());
                        // NodesCount_DUMC is the number of node rows; five Node elements give 5.
                        m_UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["NodesCount_DUMC"] = m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows.Count;

                        // Adding this relation also creates a unique constraint on the parent
                        // DentalUnit_DUMC column. SystemConfiguration may therefore hold only one
                        // row for the unit text, or Add throws.
                        m_UnitConfiguration.Relations.Add("DentalUnits_Nodes",
                            m_UnitConfiguration.Tables["SystemConfiguration"].Columns["DentalUnit_DUMC"],
                            m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["DentalUnit_DUMC"]);

                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Add("NodeHardwareVersion_DUMC", typeof(string));
                        foreach (DataRow row in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                        {
                            // Hardware version is
                            // PcbRevision.BoardDesignRevision.BoardLayoutRevision: 2, 1 and 0 give
                            // "2.1.0", and "0.0.0" becomes DBNull.
                            row["NodeHardwareVersion_DUMC"] = row["PcbRevision"] + "." + row["BoardDesignRevision"] + "." + row["BoardLayoutRevision"];
                            if (row["NodeHardwareVersion_DUMC"] as string == "0.0.0")
                                row["NodeHardwareVersion_DUMC"] = DBNull.Value;
                        }
                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Add("NodeFirmwareVersion_DUMC", typeof(string));
                        foreach (DataRow row in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                        {
                            // A non-empty Version text is used as is. Otherwise Major.Minor is
                            // built: 4 and 12 give "4.12", and "0.0" becomes DBNull.
                            if (m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Contains("Version") && row["Version"].ToString().Length > 0)
                            {
                                row["NodeFirmwareVersion_DUMC"] = row["Version"];
                            }
                            else
                            {
                                row["NodeFirmwareVersion_DUMC"] = row["MajorVersion"] + "." + row["MinorVersion"];
                            }
                            if (row["NodeFirmwareVersion_DUMC"] as string == "0.0")
                                row["NodeFirmwareVersion_DUMC"] = DBNull.Value;
                        }
                        foreach (DataRow row in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                        {
                            // A serial of "0" is cleared to DBNull; the column check keeps replies
                            // without SerialNo working.
                            if (m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Contains("SerialNo") && row["SerialNo"] as string == "0")
                                row["SerialNo"] = DBNull.Value;
                        }
                    #endregion

                    #region Node options
                    {
                        // Counts rows whose Installed is exactly 1; installed values 1, 0 and 1
                        // give OptionsCount_DUMC 2.
                        uint nodeOptionsInstalled = 0;

                        m_UnitConfiguration.Tables["Option"].TableName = "SystemConfigurationNodesOptions";
                        m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Constraints.Clear();

                        m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Add("NodeId_DUMC", typeof(string));
                        m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Add("OptionInstalled_DUMC", typeof(bool));
                        m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Add("OptionInfo_DUMC", typeof(string));
                        AddDentalUnit(m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"], m_DentalUnit.ToString());
                        foreach (DataRow optionRow in m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Rows)
                        {
                            // Convert.ToByte accepts the value as read from the XML, so the text
                            // "1" becomes 1; a value outside 0 to 255 throws.
                            byte installed = System.Convert.ToByte(optionRow["Installed"]);
                            optionRow["OptionInstalled_DUMC"] = System.Convert.ToBoolean(installed);
                            if (m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns.Contains("Info") && optionRow["Info"].ToString().Length > 0)
                            {
                                optionRow["OptionInfo_DUMC"] = optionRow["Info"];
                            }
                            if (installed == 1)
                            {
                                nodeOptionsInstalled++;
                            }
                            // Finds the owning node in two steps. The option's Options_Id leads to
                            // its Options row, whose Node_Id leads to the node row, and that
                            // node's Id goes into NodeId_DUMC. An option with no match keeps
                            // NodeId_DUMC empty.
                            foreach (DataRow optionsRow in m_UnitConfiguration.Tables["Options"].Rows)
                            {
                                // The (int) casts need the generated id columns to be Int32, the
                                // type ReadXml gives them.
                                if ((int)optionsRow["Options_Id"] == (int)optionRow["Options_Id"])
                                {
                                    foreach (DataRow nodeRow in m_UnitConfiguration.Tables["SystemConfigurationNodes"].Rows)
                                    {
                                        if ((int)nodeRow["Node_Id"] == (int)optionsRow["Node_Id"])
                                        {
                                            optionRow["NodeId_DUMC"] = nodeRow["Id"];
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        m_UnitConfiguration.Tables["SystemConfiguration"].Rows[0]["OptionsCount_DUMC"] = nodeOptionsInstalled;

                        // Options only links options to nodes. Once every option carries
                        // NodeId_DUMC it is dropped, after its constraints are cleared.
                        m_UnitConfiguration.Tables["Options"].Constraints.Clear();
                        m_UnitConfiguration.Tables.Remove("Options");

                        // The key is cleared before Node_Id is dropped, because a column in a
                        // primary key can't be removed; NodeId_DUMC now carries the link.
                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].PrimaryKey = null;
                        m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns.Remove("Node_Id");

                        // Adding the relation checks the data. Each (unit, Id) pair of the nodes
                        // must be unique, and each option's pair must match a node or contain a
                        // null; otherwise Add throws.
                        m_UnitConfiguration.Relations.Add("Nodes_Options",
                            new DataColumn[] { m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["DentalUnit_DUMC"],
                                m_UnitConfiguration.Tables["SystemConfigurationNodes"].Columns["Id"] },
                            new DataColumn[] { m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns["DentalUnit_DUMC"],
                                m_UnitConfiguration.Tables["SystemConfigurationNodesOptions"].Columns["NodeId_DUMC"] });
                    }
                    #endregion
                    }
                    // The finished set is written with its inline schema to memory and read back
                    // into a new DataSet, which becomes m_UnitConfiguration;
                    // UnitConfigurationUpdated listeners get this copy.
                    DataSet unitConfiguration = new DataSet("DentalUnitConfigData");
                    {
                        MemoryStream stream = new MemoryStream();
                        m_UnitConfiguration.WriteXml(stream, XmlWriteMode.WriteSchema);
                        stream.Seek(0, SeekOrigin.Begin);
                        unitConfiguration.ReadXml(stream);
                        m_UnitConfiguration = unitConfiguration;
                        if (UnitConfigurationUpdated != null)
                        {
                            UnitConfigurationUpdated(this, new UnitConfigurationUpdatedEventArgs(m_UnitConfiguration));
                        }
                    }
                    #endregion
            }
            // Signalled for each reply that was not late, including error results that leave the
            // data unchanged. A reply without nodes returns earlier and ends the wait through the
            // timer.
            m_ResponseReceived.Set();
        }
        /// <summary>
        /// The firmware and nodes requests are tracked here. A failure marks them interrupted,
        /// while CloseTcpIp during either returns the task straight to StandBy. CloseTcpIp, and
        /// Closed after a failure, wake the waiting GetUnitConfiguration as a timeout does.
        /// </summary>
        private void m_UnitConfigurationProtocolClient_ConnectionStateChanged(object sender, EventArgs e)
        {
            EndpointConnectionState connectionState = m_UnitConfigurationProtocolClient.ConnectionState;
            switch (connectionState)
            {
                default:
                    break;
                case EndpointConnectionState.OpenTcpIp:
                    switch (m_CurrentTask.TaskState)
                    {
                        case ServiceManagementTaskState.GetUnitConfigurationInterrupted:
                            m_ResponseTimeout = false;
                            m_ResponseTimer.Change(MaxResponseTime, Timeout.Infinite);
                            break;
                        default:
                            break;
                    }
                    break;
                case EndpointConnectionState.Failed:
                    m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    switch (m_CurrentTask.TaskState)
                    {
                        case ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested:
                        case ServiceManagementTaskState.GetUnitConfigurationNodesRequested:
                            m_CurrentTask.TaskState = ServiceManagementTaskState.GetUnitConfigurationInterrupted;
                            break;
                        default:
                            break;
                    }
                    break;
                // GetUnitConfiguration still waits. Unless a timeout has woken it already, the timer
                // fires at once.
                case EndpointConnectionState.Closed:
                    if (m_CurrentTask.TaskState == ServiceManagementTaskState.GetUnitConfigurationInterrupted && !m_ResponseTimeout)
                        m_ResponseTimer.Change(0, Timeout.Infinite);
                    break;
                case EndpointConnectionState.CloseTcpIp:
                    m_ResponseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    switch (m_CurrentTask.TaskState)
                    {
                        case ServiceManagementTaskState.GetUnitConfigurationFirmwareRequested:
                        case ServiceManagementTaskState.GetUnitConfigurationNodesRequested:
                            // StandBy is set before the forced timeout. Once AwaitResponse runs,
                            // the state becomes ResponseTimeout and GetUnitConfiguration finishes
                            // with Error.
                            m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                            if (!m_ResponseTimeout)
                                m_ResponseTimer.Change(0, Timeout.Infinite);
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }
        #endregion

        #region get Easy Touch log files
        /// <summary>
        /// Raised only by a fetch started through GetEasyTouchLogFilesAsync. Its args never carry
        /// an error, so subscribers learn only that the fetch ended.
        /// </summary>
        private event EventHandler<AsyncCompletedEventArgs> GetEasyTouchLogFilesCompleted;
        /// <summary>
        /// Sets the shared flag before queueing. The flag and LogFtpClient are single fields, so
        /// this relies on one fetch running at a time.
        /// </summary>
        private void GetEasyTouchLogFilesAsync(DirectoryInfo logFileDirectory, string fileExtension = "*.*", string subFolderName = null, DateTime? from = null, DateTime? until = null)
        {
            m_GetEasyTouchLogFilesAsyncRunning = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback((state) => { this.GetEasyTouchLogFiles(logFileDirectory, fileExtension, subFolderName, from, until); }));
        }
        /// <summary>
        /// Downloads files from the unit's FTP server into logFileDirectory, optionally from
        /// subFolderName and, in CanLog mode, filtered by date. The file list is read once; each
        /// pass walks it, skips names already received, and is retried after connection-type FTP
        /// errors. Returns false on cancel, on errors outside a single file, or when the retries
        /// run out.
        /// </summary>
        private bool GetEasyTouchLogFiles(DirectoryInfo logFileDirectory, string fileExtension = "*.*", string subFolderName = null, DateTime? from = null, DateTime? until = null)
        {
            // prepare ftp
            LogFtpClient = new FtpClient();
            // With PassiveTransfer off, transfers use active mode, so the server opens the data
            // connection back to this machine.
            LogFtpClient.PassiveTransfer = false;
            LogFtpClient.ReceivingFile += new TransferringFileEventHandler(LogFtp_ReceivingFile);
            LogFtpClient.FileTransferStatus += new FileTransferStatusEventHandler(LogFtp_FileTransferStatus);
            LogFtpClient.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler(LogFtpClient_MultipleFileTransferError);
            // The trace is appended to CanLogFTP.txt in the target directory, so repeated fetches
            // into one directory add to the same file.
            TextWriter ftpLog = new StreamWriter(Path.Combine(logFileDirectory.FullName, "CanLogFTP.txt"), true);
            LogFtpClient.TraceWriter = ftpLog;

            bool nextRetry;
            FtpItemInfoList filesOnServer = null;

            bool success = true;

            // With attempts <= MaxRetry, one start plus two retries are allowed. A third
            // consecutive failure leaves attempts at 3, and the run is marked failed below.
            const int MaxRetry = 2;
            int attempts = 0;

            IList<string> filenamesToReceive = null;
            IList<string> filenamesStillRemaining = null;

            // check if function was called because FTP can log file retrieval and set members
            if (!string.IsNullOrEmpty(subFolderName) && subFolderName.Equals(@"CanLog"))
            {
                // Only the exact name CanLog turns on date filtering, the file list in the trace
                // and progress events, and only this mode resets m_AnyLogFileFetched.
                this.m_IsCanLogFetch = true;
                this.m_AnyLogFileFetched = false;
            }
            else
            {
                this.m_IsCanLogFetch = false;
            }

            do
            {
                try
                {
                    nextRetry = false;

                    try
                    {
                        // connect & log in
                        Log.WriteEntry(this, AppLogEntryType.Info, "Connect to BOF FTP server ...");

                        try
                        {
                            // FtpPortDefault is tried first. Only an FtpIOException falls back to
                            // FtpPortIntego; other FTP errors go to the outer catches.
                            LogFtpClient.Connect(new IPEndPoint(IPAddress.Parse(m_DentalUnit.IpAddress), FtpPortDefault));
                        }
                        catch (Xceed.Ftp.FtpIOException) // try INTEGO port
                        {
                            Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Connect to FTP server on INTEGO Port ({0}).", FtpPortIntego));
                            LogFtpClient.Connect(new IPEndPoint(IPAddress.Parse(m_DentalUnit.IpAddress), FtpPortIntego));
                        }

                        Log.WriteEntry(this, AppLogEntryType.Info, "Login to FTP server ...");
                        LogFtpClient.Login();

                        // if requested change to subdirectory
                        // e.g. CanLog for EC3 Logfiles
                        Log.WriteEntry(this, AppLogEntryType.Info, "Transfer files from FTP server ...");
                        if (!string.IsNullOrEmpty(subFolderName))
                        {
                            try
                            {
                                // A failed folder change reconnects on FtpPortIntego and tries
                                // once more. If that fails too, it is only logged, and the listing
                                // runs in whatever folder the login left current.
                                LogFtpClient.ChangeCurrentFolder(subFolderName);
                            }
                            catch (Xceed.Ftp.FtpReplyException)
                            {
                                Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Changing to FTP Subfolder '{0}' failed ... Disconnecting from FTP server ...", subFolderName));
                                LogFtpClient.Disconnect();

                                // no negotiation happens thus we have to retry using server declared default port
                                Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Connect to FTP server on INTEGO Port ({0}).", FtpPortIntego));
                                LogFtpClient.Connect(new IPEndPoint(IPAddress.Parse(m_DentalUnit.IpAddress), FtpPortIntego));
                                Log.WriteEntry(this, AppLogEntryType.Info, "Login to FTP server ...");
                                LogFtpClient.Login();

                                try
                                {
                                    LogFtpClient.ChangeCurrentFolder(subFolderName);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Changing to FTP Subfolder '{0}' failed ... {1}", subFolderName, ex));
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Changing to FTP Subfolder '{0}' failed ... {1}", subFolderName, ex));
                            }
                        }

                        // Listing only in the first pass keeps the totals fixed across retries;
                        // later passes reuse this list and filenamesStillRemaining.
                        if (filenamesToReceive == null) // only query server file list once during first loop
                        {
                            // retrieve file list of server directory
                            filesOnServer = LogFtpClient.GetFolderContents(fileExtension);

                            if (m_IsCanLogFetch)
                            {   // write info of FTP dir to log & if defined by user filter specific files to retrieve into list of strings
                                WriteInfoFile(ftpLog, filesOnServer, from, until);
                                filenamesToReceive = FilterFtpFileList(filesOnServer, from, until);
                            }
                            else
                            {
                                filenamesToReceive = new List<string>();
                                for (int i = 0; i < filesOnServer.Count; i++)
                                {
                                    filenamesToReceive.Add(filesOnServer[i].Name);
                                }
                            }

                            // A separate copy, so names can be removed as they arrive while the
                            // foreach walks the unchanged list.
                            filenamesStillRemaining = new List<string>(filenamesToReceive);

                            m_FetchingCanLogFilesCount = filenamesToReceive.Count;
                        }

                        // for percent calculation
                        int filesFetched = 0;

                        // Each pass walks the full list from the start, including names received
                        // in an earlier pass.
                        foreach (string fileName in filenamesToReceive)
                        {
                            try
                            {
                                if (Cancel)
                                {
                                    success = false;
                                    break;
                                }

                                // Base percent for this file before it starts: four files give 0,
                                // 25, 50 and 75. In a retry pass the count restarts at 0, and
                                // files already received still advance it without being fetched
                                // again.
                                m_LogFileTransferPercentage = (filesFetched++ * 100.0) / m_FetchingCanLogFilesCount;

                                if (filenamesStillRemaining.Contains(fileName))
                                {
                                    // Names from the server are resolved against the target
                                    // directory; one that resolves outside it is logged and
                                    // skipped.
                                    string localFileName = GetLocalFileName(logFileDirectory, fileName);
                                    if (localFileName == null)
                                    {
                                        Log.WriteEntry(null, AppLogEntryType.Error, string.Format("File name outside of log file directory skipped ({0})", fileName));
                                        continue;
                                    }

                                    LogFtpClient.ReceiveFile(fileName, localFileName, false);

                                    m_AnyLogFileFetched = true;

                                    filenamesStillRemaining.Remove(fileName);
                                    // Resetting attempts here makes MaxRetry a limit on
                                    // consecutive failures, not on failures per fetch.
                                    attempts = 0; // reset retry counter after succesful download
                                }
                            }
                            catch (Exception ex)
                            {
                                // These three types end the pass and request a retry on a fresh
                                // connection; any other exception only skips this file.
                                if (ex is FtpInvalidStateException || ex is FtpTimeoutException || ex is FtpReplyException)
                                {
                                    nextRetry = true; // Connection Error,  retry fetching...
                                    attempts++;
                                    Log.WriteEntry(null, AppLogEntryType.Debug, string.Format("Exception during ReceiveFile. Retry. ({0}): {1}", fileName, ex));
                                    break; // break out of foreach loop to retry with while loop
                                }
                                Log.WriteEntry(null, AppLogEntryType.Error, string.Format("Exception during ReceiveFile ({0}): {1}", fileName, ex));
                            }
                        }
                    }
                    catch (FtpReplyException rex)
                    {
                        Log.WriteEntry(this, AppLogEntryType.Info, "BOF FTP server replied: " + rex.ToString());
                        success = false;
                    }
                    catch (FtpException fex)
                    {
                        // The Connected check separates a failed connect from a failed later
                        // action in the log. Either way the fetch ends without a retry.
                        if (!LogFtpClient.Connected)
                        {
                            Log.WriteEntry(this, AppLogEntryType.Error, "Connect to BOF FTP server failed! " + fex.ToString());
                        }
                        else
                        {
                            Log.WriteEntry(this, AppLogEntryType.Error, "FTP action failed! " + fex.ToString());
                        }

                        success = false;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteEntry(this, AppLogEntryType.Error, "Collecting Log-Files failed! " + ex.ToString());
                        success = false;
                    }
                }
                finally
                {
                    // Runs after every pass, including one that asks for a retry, so each pass
                    // starts with a new connect.
                    if (LogFtpClient.Connected)
                    {
                        try
                        {
                            Log.WriteEntry(this, AppLogEntryType.Info, "Disconnect from BOF FTP server ...");
                            LogFtpClient.Disconnect();
                        }
                        catch (FtpException fex)
                        {
                            Log.WriteEntry(this, AppLogEntryType.Info, "Disconnect from BOF FTP server failed! " + fex.ToString());
                        }
                    }
                }
            } while (nextRetry && attempts <= MaxRetry);

            if (attempts > MaxRetry)
            {
                success = false;
            }

            if (ftpLog != null)
            {
                ftpLog.Flush();
                ftpLog.Close();
            }

            // Detached after closing so the client does not write to the closed writer.
            LogFtpClient.TraceWriter = null;

            // The async flag decides the exit. An async run raises GetEasyTouchLogFilesCompleted
            // with no error even when success is false. A synchronous run that fetched nothing
            // reports the no-CAN-log-files text at 100 percent.
            if (m_GetEasyTouchLogFilesAsyncRunning)
            {
                m_GetEasyTouchLogFilesAsyncRunning = false;
                if (this.GetEasyTouchLogFilesCompleted != null)
                {
                    this.GetEasyTouchLogFilesCompleted(this, new AsyncCompletedEventArgs(null, false, null));
                }
                return success;
            }
            else if (!m_AnyLogFileFetched)
            {
                if (this.SaveCanLogFilesProgressChanged != null)
                {
                    this.SaveCanLogFilesProgressChanged(this, new GetCanLogFilesProgressChangedEventArgs(Properties.Resources.Progress_NoCanLogFiles, 100, 0));
                }
            }
            return success;
        }

        /// <summary>
        /// Resolves fileName against the directory and accepts it only if the full path stays below
        /// it. The added separator keeps a sibling such as logs2 from passing as logs, and a name
        /// like ..\x.log resolves above the directory and yields null. The comparison ignores case.
        /// </summary>
        private static string GetLocalFileName(DirectoryInfo directory, string fileName)
        {
            string basePath = Path.GetFullPath(directory.FullName);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Writes a header, the filter and one numbered line with size per server entry into the
        /// FTP trace. A write error is logged and ignored, so it can't stop the fetch.
        /// </summary>
        private void WriteInfoFile(TextWriter ftpLogWriter, FtpItemInfoList filesOnServer, DateTime? from, DateTime? until)
        {
            try
            {
                if (ftpLogWriter != null)
                {
                    ftpLogWriter.WriteLine("================RETRIEVED FILE LIST=================");
                    ftpLogWriter.WriteLine((from == null && until == null) ? "Filter: none" : string.Format("Filter: Date from {0} until {1}", from, until));
                    for (int i = 0; i < filesOnServer.Count; i++)
                    {
                        ftpLogWriter.WriteLine(string.Format("({0}) {1} (Size={2})", i + 1, filesOnServer[i].Name, filesOnServer[i].Size));
                    }
                    ftpLogWriter.WriteLine("====================================================");
                }
            }
            catch (System.Exception ex)
            {
                Log.WriteEntry(this, AppLogEntryType.Info, "Exception writing Can Log Info File: " + ex.ToString());
            }
        }

        /// <summary>
        /// Keeps names whose part after the first '_' starts with yyMMdd. Names that fail to split
        /// or parse are logged and dropped, even when no filter is set. A null bound leaves that
        /// side open; with both null, every parsable name passes.
        /// </summary>
        private List<string> FilterFtpFileList(FtpItemInfoList listOfFileNamesToFilter, DateTime? fromDate, DateTime? untilDate)
        {
            List<string> filteredListOfFileNames = new List<string>();
            if (listOfFileNamesToFilter != null)
            {
                for (int i = 0; i < listOfFileNamesToFilter.Count; i++)
                {
                    string currentFileName = listOfFileNamesToFilter[i].Name;
                    try
                    {
                        // Split('_')[1] throws IndexOutOfRangeException for a name without an
                        // underscore. Text longer than six characters is cut to its first six
                        // before ParseExact, so anything after the date is ignored.
                        string dateOfCurrentLogFile = currentFileName.Split('_')[1]; 

                        if(dateOfCurrentLogFile.Length> 6) // remove version number
                            dateOfCurrentLogFile = dateOfCurrentLogFile.Remove(6);

                        DateTime parsedDateOfLogFile = DateTime.ParseExact(dateOfCurrentLogFile, "yyMMdd", null);

                        if (fromDate == null && untilDate == null)
                        {
                            filteredListOfFileNames.Add(listOfFileNamesToFilter[i].Name);
                        }
                        else
                        {
                            // Both bounds are inclusive. The parsed date has no time part, so a
                            // from value later than midnight excludes files of that same day.
                            if ((fromDate == null || fromDate <= parsedDateOfLogFile) && (untilDate == null || parsedDateOfLogFile <= untilDate))
                            {
                                filteredListOfFileNames.Add(listOfFileNamesToFilter[i].Name);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.WriteEntry(this, AppLogEntryType.Info, string.Format("Filter FtpFileList failed! [{0}] {1}", currentFileName, ex.ToString()));
                    }
                }
            }
            return filteredListOfFileNames;
        }

        /// <summary>
        /// Skip lets a multi-file transfer go on past a file that failed.
        /// </summary>
        private void LogFtpClient_MultipleFileTransferError(object sender, MultipleFileTransferErrorEventArgs e)
        {
            e.Action = MultipleFileTransferErrorAction.Skip;
        }

        /// <summary>
        /// Turns FTP status into a total percent for progress listeners and the debug log.
        /// </summary>
        private void LogFtp_FileTransferStatus(object sender, FileTransferStatusEventArgs e)
        {
            int percentPerFile = e.BytesPercent;

            // m_LastFilesPercent keeps the last value across files, so an unchanged FilesPercent
            // produces neither a progress event nor a log entry.
            if (e.FilesPercent == m_LastFilesPercent)
                return;

            // Base of the current file plus FilesPercent divided by the file count, rounded by
            // adding 0.5 and truncating. With four files, base 25 and FilesPercent 40 give 25 + 10
            // + 0.5 = 35.5, reported as 35.
            int percentTotal = (int)(m_LogFileTransferPercentage + ((float)e.FilesPercent / m_FetchingCanLogFilesCount) + 0.5);

            // Progress events are raised only in CanLog mode; the debug entry below is written in
            // every mode.
            if (this.SaveCanLogFilesProgressChanged != null && m_IsCanLogFetch)
            {
                this.SaveCanLogFilesProgressChanged(this, new GetCanLogFilesProgressChangedEventArgs(e.RemoteFilename, percentTotal, e.FilesPercent));
            }

            ServiceManagementClient.Log.WriteEntry(this, AppLogEntryType.Debug, string.Format("Filename={0} PercentPerFile={1}% PercentTotal={2}%", e.RemoteFilename, percentPerFile, percentTotal));
            
            m_LastFilesPercent = (short)e.FilesPercent;
        }

        private void LogFtp_ReceivingFile(object sender, TransferringFileEventArgs e)
        {
            Log.WriteEntry(this, AppLogEntryType.Debug, "ReceivingFile: " + e.LocalFilename);
        }

        #endregion

        #region general
        /// <summary>
        /// Marks the task as closing and asks both protocol clients to disconnect without waiting.
        /// The resulting state events let the handlers above wake or reset any pending request.
        /// </summary>
        internal void StopAllActivities()
        {
            m_CurrentTask.TaskState = ServiceManagementTaskState.CloseConnection;
            if (m_ServiceMessagesProtocolClient != null)
                m_ServiceMessagesProtocolClient.DisconnectAsync();
            if (m_UnitConfigurationProtocolClient != null)
                m_UnitConfigurationProtocolClient.DisconnectAsync();
        }

        /// <summary>
        /// Forwards each task state change with this client as sender.
        /// </summary>
        void m_CurrentTask_TaskStateChanged(object sender, TaskStateChangedEventArgs e)
        {
            if (TaskStateChanged != null)
            {
                TaskStateChanged(this, e);
            }
        }

        #endregion
        #region communication helpers
        /// <summary>
        /// Returns true only for a real reply: a signal with m_ResponseTimeout still false moves
        /// the state to taskStateWhenResponsed. A signal from the timer, or a wait that runs past
        /// responseTime, sets ResponseTimeout and returns false.
        /// </summary>
        private bool AwaitResponse(ServiceManagementTaskState taskStateWhenResponsed, int responseTime)
        {
            Log.WriteEntry(this, AppLogEntryType.Debug, "Wait for response ...");
            if (m_ResponseReceived.WaitOne(responseTime))
            {
                m_ResponseReceived.Reset();
                if (m_ResponseTimeout)
                {
                    Log.WriteEntry(this, AppLogEntryType.Debug, "Response timeout!");
                    m_CurrentTask.TaskState = ServiceManagementTaskState.ResponseTimeout;
                }
                else
                {
                    Log.WriteEntry(this, AppLogEntryType.Debug, "Responsed!");
                    m_CurrentTask.TaskState = taskStateWhenResponsed;
                    return true;
                }
            }
            else
            {
                Log.WriteEntry(this, AppLogEntryType.Debug, "Response timeout!");
                m_CurrentTask.TaskState = ServiceManagementTaskState.ResponseTimeout;
            }
            return false;
        }
        /// <summary>
        /// Timer callback. The flag is set before the event, so a woken AwaitResponse already sees
        /// the timeout. Both protocol clients are then disconnected, and the handlers drop any
        /// reply that still comes in.
        /// </summary>
        private void HandleResponseTimeout(object state)
        {
            m_ResponseTimeout = true;
            m_ResponseReceived.Set();
            if (m_ServiceMessagesProtocolClient != null)
                m_ServiceMessagesProtocolClient.DisconnectAsync();
            if (m_UnitConfigurationProtocolClient != null)
                m_UnitConfigurationProtocolClient.DisconnectAsync();
        }
        /// <summary>
        /// Turns a message-stack or live-log XML stream into a flat Message table, after rewinding
        /// the stream. All reshaping happens only when a DateTime table was read; without one, the
        /// data set is returned as read.
        /// </summary>
        private DataSet ProcessMessage(MemoryStream messageStream)
        {
            DataSet messageStackDataSet = new DataSet();
            messageStream.Position = 0;
            XmlReader xmlReader = XmlReader.Create(messageStream);
            while (xmlReader.Read())
            {
                if (xmlReader.Name == "MessageStack" || xmlReader.Name == "LiveLog" || xmlReader.Name == "SystemConfigurationNodes")
                {
                    messageStackDataSet.ReadXml(xmlReader);
                }
            }

            // DateTime rows are merged into Message so each message carries its time columns. The
            // relation and constraints go first so the DateTime table can be removed.
            if (messageStackDataSet.Tables["DateTime"] != null)
            {
                // merge table message with table DateTime
                messageStackDataSet.Tables["Message"].Merge(messageStackDataSet.Tables["DateTime"]);
                messageStackDataSet.Relations.Clear();
                messageStackDataSet.Tables["DateTime"].Constraints.Clear();
                messageStackDataSet.Tables.Remove("DateTime");

                // Id is not unique, instance no is necessary
                messageStackDataSet.Tables["Message"].PrimaryKey = null;

                // add dentalunit number to table message
                this.AddDentalUnit(messageStackDataSet.Tables["Message"], m_DentalUnit.ToString());

                // add DentalUnitType to table message
                this.AddDentalUnitType(messageStackDataSet.Tables["Message"], m_DentalUnitType);

                // The wrapper table of the reply, MessageStack or LiveLog, is dropped so that
                // Message stands alone.
                if (messageStackDataSet.Tables["MessageStack"] != null)
                {
                    messageStackDataSet.Relations.Clear();
                    messageStackDataSet.Tables["Message"].Constraints.Clear();
                    messageStackDataSet.Tables.Remove("MessageStack");
                }
                if (messageStackDataSet.Tables["LiveLog"] != null)
                {
                    messageStackDataSet.Relations.Clear();
                    messageStackDataSet.Tables["Message"].Constraints.Clear();
                    messageStackDataSet.Tables.Remove("LiveLog");
                }
                // DataType can only be changed on a table without rows, so an empty clone gets an
                // int column. Each row is then imported after ItemNumber is parsed as UInt32 and
                // cast to Int32; the text "42" becomes 42.
                if (messageStackDataSet.Tables["Message"].Columns.Contains("ItemNumber"))
                {
                    DataTable clone = messageStackDataSet.Tables["Message"].Clone();
                    clone.Columns["ItemNumber"].DataType = typeof(int);
                    foreach (DataRow row in messageStackDataSet.Tables["Message"].Rows)
                    {
                        row["ItemNumber"] = (Int32)System.Convert.ToUInt32(row["ItemNumber"]);
                        clone.ImportRow(row);
                    }
                    // The clone replaces Message under the same name, so callers still find
                    // Tables["Message"].
                    messageStackDataSet.Tables.Remove("Message");
                    messageStackDataSet.Tables.Add(clone);
                }
            }
            return messageStackDataSet;
        }
        /// <summary>
        /// Adds the column as string when it is missing and writes the same text into every row; an
        /// empty table only gets the column.
        /// </summary>
        private void AddDentalUnit(DataTable table, string dentalUnit)
        {
            DataColumn dentalUnitColumn = table.Columns["DentalUnit_DUMC"];
            if (dentalUnitColumn == null)
                dentalUnitColumn = table.Columns.Add("DentalUnit_DUMC");
            foreach (DataRow row in table.Rows)
            {
                row[dentalUnitColumn] = dentalUnit;
            }
        }
        /// <summary>
        /// Columns.Add with only a name creates a string column, so a model id of 3 is stored as
        /// "3"; an existing column keeps its own type.
        /// </summary>
        private void AddDentalUnitType(DataTable table, byte dentalUnitType)
        {
            DataColumn dentalUnitTypeColumn = table.Columns["DentalUnitType_DUMC"];
            if (dentalUnitTypeColumn == null)
                dentalUnitTypeColumn = table.Columns.Add("DentalUnitType_DUMC");
            foreach (DataRow row in table.Rows)
            {
                row[dentalUnitTypeColumn] = dentalUnitType;
            }
        }
        #endregion
        #endregion

    }
}
