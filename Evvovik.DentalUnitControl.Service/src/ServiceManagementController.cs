using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Evvovik.Diagnostics;
using System.Diagnostics;

namespace Evvovik.DentalUnitControl.Service
{
    /// <summary>
    /// Zentrale Verwaltung der Arbeitsvorgänge der Funktionalität von Evvovik.DentalUnitControl.Service
    /// Arbeitsvorgänge, wie z.B. das Öffnen und Schließen von Netzwerkverbindung, das Abrufen des ExtendedMessageStack 
    /// von einer oder mehreren Einheiten usw. werden von hier aus zur Verfügung gestellt. Der tatsächliche Ablauf wird
    /// in einzelnen Arbeitsschritten organisiert, die der ServiceManagementClient übernimmt.
    /// </summary>
    public class ServiceManagementController
    {
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields
        private ServiceManagementTask m_CurrentTask;
        private List<ServiceManagementClient> m_Clients = new List<ServiceManagementClient>();
        private ExtendedMessageStack m_CurrentNetworkSessionMessageStack;
        private ExtendedMessageStack m_CurrentSDCardSessionMessageStack;
        private List<ServiceFileReaderClient> m_ClientsFileReader = new List<ServiceFileReaderClient>();
        private DataSet m_CurrentUnitConfiguration;
        private int m_UnitsStartingLiveLog;
        private int m_UnitsFetchingAllLogFiles;
		private string m_CanLogFileName;
		private string m_CanLogFromSDCardFileName;
		private bool m_ProtocolError;
#endregion Fields

        /// <summary>
        /// Lock Object um einen Lock zu erreichen
        /// </summary>
        private readonly object SyncLock = new object();


        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn beim Netzwerk-Session-Log ein Fehler in der Kommunikation auftaucht.
        /// </summary>
        public event EventHandler ProtocolErrorOccurred;

        #region ctor
        /// <summary>
        /// Konstruktor der Klasse ServiceManagementController.
        /// Es wird der Eventhandler CurrentDomain_ProcessExit eingebunden, der beim Beenden des Prozesses ausgelöst wird.
        /// </summary>
        public ServiceManagementController()
        {
            //Eventhandler, der beim Beenden des Prozesses ausgelöst wird
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            //lege ein neues Task-Objekt an
            m_CurrentTask = new ServiceManagementTask(this);
        }
        #endregion ctor
        /// <summary>
        /// StatusEigenschaft des ServiceMangementControllers
        /// </summary>
        public ServiceManagementTaskState TaskState
        {
            get { return m_CurrentTask.TaskState; }
        }

        #region Task functions
        /// <summary>
        /// Methode zum Starten eines Tasks, der von der asynchronen Kommunikation und dem Einlesen des ExtendedMessageStack geregelt wird. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitNetworkDevice erfasst.
        /// Zusätzlich werden Eventhandler eingebunden, damit diese ausgelöst werden, wenn der Task beendet oder neue Meldungen empfangen wurden.
        /// </summary>
        /// <param name="dentalUnits">eine Auflistung aller an diesem PC angeschlossenen DentalUnits</param>
        public void GetExtendedMessageStackAsync(IEnumerable<DentalUnitNetworkDevice> dentalUnits)
        {
            if (dentalUnits == null) throw new ArgumentNullException("dentalUnits");
            // Only one operation may run at a time. Every start method refuses to run unless the
            // task is back in StandBy, which the completion handlers set after their last client
            // has finished.
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);


            // A fresh stack is made for each run. The per-unit results are merged into it and
            // handed out once all clients have completed.
            m_CurrentNetworkSessionMessageStack = new ExtendedMessageStack();
            // The client list is reused between operations. The completion handlers treat its
            // count reaching zero as the end of the whole operation.
            m_Clients.Clear();
            m_ProtocolError = false;
            // Held until every client is in the list: a client that completes early waits for it
            // in its completion handler.
            lock (SyncLock)
            {
            foreach (DentalUnitNetworkDevice dentalUnitNetworkDevice in dentalUnits)
            {
                ServiceManagementClient client = new ServiceManagementClient(dentalUnitNetworkDevice);
                m_Clients.Add(client);

                client.ConnectionStateChanged += Client_ConnectionStateChanged;
                client.TaskStateChanged += Client_TaskStateChanged;
                client.GetExtendedMessageStackCompleted += Client_GetExtendedMessageStackCompleted;
                client.MessageStackUpdated += Client_MessageStackUpdated;
                client.UnitConfigurationUpdated += Client_UnitConfigurationUpdated;
                // All handlers are attached before the async call starts, so events raised early
                // by the client are not lost.
                client.GetExtendedMessageStackAsync(m_CurrentNetworkSessionMessageStack.ResultDirectory);
            }
            }
        }

        /// <summary>
        /// Methode zum Starten eines Tasks, der von der asynchronen Kommunikation und dem Einlesen der Konfiguration der Einheit geregelt wird. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitNetworkDevice erfasst.
        /// Zusätzlich werden Eventhandler eingebunden, damit diese ausgelöst werden, wenn der Task beendet oder die Konfiguration eingelesen wurde.
        /// </summary>
        /// <param name="dentalUnits"> eine per Teilbaum zusammengefasste Menge aller an diesem PC erkannten und angeschlossenen Einheiten.</param>
        public void GetUnitConfigurationAsync(IEnumerable<DentalUnitNetworkDevice> dentalUnits)
        {
            if (dentalUnits == null) throw new ArgumentNullException("dentalUnits");
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);

            m_CurrentUnitConfiguration = new DataSet();
            m_Clients.Clear();
            m_ProtocolError = false;
            // Held until every client is in the list, as in GetExtendedMessageStackAsync.
            lock (SyncLock)
            {
            foreach (DentalUnitNetworkDevice dentalUnitNetworkDevice in dentalUnits)
            {
                ServiceManagementClient client = new ServiceManagementClient(dentalUnitNetworkDevice);
                m_Clients.Add(client);

                client.ConnectionStateChanged += Client_ConnectionStateChanged;
                client.TaskStateChanged += Client_TaskStateChanged;
                client.UnitConfigurationUpdated += Client_UnitConfigurationUpdated;
                client.GetUnitConfigurationCompleted += Client_GetUnitConfigurationCompleted;
                client.GetUnitConfigurationAsync();
            }
            }
        }

        /// <summary>
        /// Methode zum Starten einen Tasks, die das Einlesen von CanLogs von Geräten vorsieht. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitNetworkDevice erfasst. Zusätzlich werden Eventhandler eingebunden, 
        /// damit diese ausgelöst werden, wenn der Task beendet oder die Dateien eingelesen wurden.
        /// </summary>
        /// <param name="dentalUnits">Auflistung der Einheiten, die ans Netzwerk verbunden sind</param>
        /// <param name="fileName">zu öffnender Dateiname</param>
        /// <param name="from">Eingrenzung von Datum</param>
        /// <param name="until">Eingrenzung bis Datum</param>
        public void SaveCanLogFilesAsync(IEnumerable<DentalUnitNetworkDevice> dentalUnits, string fileName, DateTime? from=null, DateTime? until=null)
        {
            if (dentalUnits == null)
                throw new System.ArgumentNullException("dentalUnits");
            // An empty name is rejected as well as a null one, because the merged stack is saved
            // under this name once all units are done.
            if (String.IsNullOrEmpty(fileName))
                throw new System.ArgumentNullException("fileName");
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);

            // The date order is checked only when both bounds are given. A single bound, or none,
            // is passed through unchanged.
            if (from != null && until != null)
            {
                if (from > until )
                    throw new ArgumentException("date from is older than until");
            }
		
		    m_CanLogFileName = fileName;

            m_CurrentNetworkSessionMessageStack = new ExtendedMessageStack();
            m_Clients.Clear();
            m_ProtocolError = false;
            m_UnitsFetchingAllLogFiles = 0;
            // Held until every client is in the list and counted, as in
            // GetExtendedMessageStackAsync.
            lock (SyncLock)
            {
            foreach (DentalUnitNetworkDevice dentalUnitNetworkDevice in dentalUnits)
            {
                ServiceManagementClient client = new ServiceManagementClient(dentalUnitNetworkDevice);
                m_Clients.Add(client);
                client.ConnectionStateChanged += Client_ConnectionStateChanged;
                client.TaskStateChanged += Client_TaskStateChanged;
                client.UnitConfigurationUpdated += Client_UnitConfigurationUpdated;
                client.SaveCanLogFilesProgressChanged += Client_GetCanLogFilesProgressChanged;
                client.GetCanLogFilesCompleted += Client_GetAllLogFilesCompleted;
                client.SaveCanLogFilesAsync(m_CurrentNetworkSessionMessageStack.ResultDirectory, from, until);
            }
            // The count is taken after the loop, so it equals the number of units passed in. The
            // progress formula divides by it.
            m_UnitsFetchingAllLogFiles = m_Clients.Count;
            }
        }

        void Client_GetCanLogFilesProgressChanged(object sender, GetCanLogFilesProgressChangedEventArgs e)
        {
            int actualProgress = 0;
            // When m_UnitsFetchingAllLogFiles is still zero, the progress stays at 0 and there is
            // no division by zero. The count is only set once every client has been started, so
            // progress raised while the loop is still running reports 0.
            if (m_UnitsFetchingAllLogFiles > 0)
            {
                // Progress is spread evenly over the units: each finished unit adds 100/N, and the
                // current unit adds its own total progress scaled by 1/N. Finished units are
                // counted as N minus the clients still in m_Clients. Example with 4 units, 1 done
                // and the current at 50%: 25*1 + 0.25*50 + 0.5 = 38.
                actualProgress =
                    (int)
                    ((100F/m_UnitsFetchingAllLogFiles)*
                     (m_UnitsFetchingAllLogFiles - m_Clients.Count)
                     + (1F/m_UnitsFetchingAllLogFiles)*e.ProgressPercentageTotal +.5F);
            }

            GetCanLogFilesProgressChangedEventArgs saveCanLogProgressChangedArgs =
                new GetCanLogFilesProgressChangedEventArgs(e.FileName, actualProgress, e.ProgressPercentagePerFile);
            if (SaveCanLogFilesProgressChanged != null)
                SaveCanLogFilesProgressChanged(sender, saveCanLogProgressChangedArgs);
        }


        /// <summary>
        /// Methode zum Starten eines Tasks, der von der asynchronen Kommunikation und dem Einlesen der XML-Dateien geregelt wird. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitSDCardDevice erfasst.
        /// Zusätzlich werden Eventhandler eingebunden, damit diese ausgelöst werden, wenn der Task beendet oder XML-Dateien gelesen wurden.
        /// </summary>
        /// <param name="serviceUnits"> eine per Teilbaum zusammengefasste Menge aller an diesem PC erkannten und angeschlossenen Einheiten.</param>
        public void ReadServiceXMLFiles(IEnumerable<DentalUnitSDCardDevice> serviceUnits)
        {
            if (serviceUnits == null) throw new ArgumentNullException("serviceUnits");
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);

            m_ClientsFileReader.Clear();
            m_CurrentSDCardSessionMessageStack = new ExtendedMessageStack();

            // Held until every reader is in the list, as in GetExtendedMessageStackAsync.
            lock (SyncLock)
            {
            foreach (DentalUnitSDCardDevice dentalUnitSDCardDevice in serviceUnits)
            {
                ServiceFileReaderClient client = new ServiceFileReaderClient(dentalUnitSDCardDevice);
                m_ClientsFileReader.Add(client);

                client.TaskStateChanged += Client_TaskStateChanged;
                client.GetServiceDataCompleted += Client_ReadServiceDataCompleted;
                client.MessageStackUpdated += Client_MessageStackUpdated;
                client.UnitConfigurationUpdated += Client_UnitConfigurationUpdated;
                client.ServiceProtocolsUpdated += Client_ServiceProtocolsUpdated;
                client.GetServiceDataAsync(m_CurrentSDCardSessionMessageStack.ResultDirectory);
            }
            }
        }

        /// <summary>
        /// Methode zum Starten eines Tasks, der von der asynchronen Kommunikation und dem Einlesen der DataBaseFiles 
        /// von der SDCard geregelt wird. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitSDCardDevice erfasst.
        /// Zusätzlich werden Eventhandler eingebunden, damit diese ausgelöst werden, wenn der Task beendet oder die 
        /// Dateien gelesen wurden.
        /// </summary>
        /// <param name="serviceUnits">Auflistung der Einheiten, deren SD-Karten gelesen werden</param>
        /// <param name="filename">zu öffnender Dateiname</param>
        /// <param name="from">Eingrenzung von Datum</param>
        /// <param name="until">Eingrenzung bis Datum</param>
        public void SaveCanLogFilesFromSdCardAsync(IEnumerable<DentalUnitSDCardDevice> serviceUnits, string filename, 
            DateTime? from = null, DateTime? until = null)
        {
            if (serviceUnits == null) 
                throw new ArgumentNullException("serviceUnits");
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);

            if (from != null && until != null)
            {
                if (from > until)
                    throw new ArgumentException("date from is older than until");
            }
            
          	// Unlike the network variant, the file name is not checked here. Save receives it as
          	// it stands when the last reader finishes.
          	m_CanLogFromSDCardFileName = filename;

            m_ClientsFileReader.Clear();
            m_CurrentSDCardSessionMessageStack = new ExtendedMessageStack();
            // Held until every reader is in the list, as in GetExtendedMessageStackAsync.
            lock (SyncLock)
            {
            foreach (DentalUnitSDCardDevice dentalUnitSDCardDevice in serviceUnits)
            {
                ServiceFileReaderClient client = new ServiceFileReaderClient(dentalUnitSDCardDevice);
                m_ClientsFileReader.Add(client);
                client.TaskStateChanged += Client_TaskStateChanged;
                client.GetCanLogAndServiceDataFilesProgressChanged += Client_GetCanLogAndServiceDataFilesProgressChanged;
                client.GetCanLogAndServiceDataFilesCompleted += Client_GetCanLogAndServiceDataFilesCompleted;
                client.GetCanLogAndServiceDataFilesAsync(m_CurrentSDCardSessionMessageStack.ResultDirectory, from, until);
            }
            }
        }

        void Client_GetCanLogAndServiceDataFilesProgressChanged(object sender, GetCanLogFilesProgressChangedEventArgs e)
        {
            if (SaveCanLogFilesProgressChanged != null)
                SaveCanLogFilesProgressChanged(sender, e);
        }

        void Client_GetCanLogAndServiceDataFilesCompleted(object sender, GetCanLogFilesCompletedEventArgs e)
        {
            // The completions of several readers may arrive concurrently. The lock serialises
            // merging, list removal and the last-client check.
            lock (SyncLock)
            {
                if (m_CurrentSDCardSessionMessageStack != null && e != null && e.MessageStack != null)
                    m_CurrentSDCardSessionMessageStack.Merge(e.MessageStack);

                ServiceFileReaderClient client = sender as ServiceFileReaderClient;
                if (client != null)
                {
                    client.TaskStateChanged -= Client_TaskStateChanged;
                    client.GetCanLogAndServiceDataFilesProgressChanged -= Client_GetCanLogAndServiceDataFilesProgressChanged;
                    client.GetCanLogAndServiceDataFilesCompleted -= Client_GetCanLogAndServiceDataFilesCompleted;
                    m_ClientsFileReader.Remove(client);
                }
                // Only the reader that empties the list saves the result and raises the
                // completion, so the result file is written once per operation.
                if (m_ClientsFileReader.Count == 0)
                {
                    // StandBy is set before the completion event is raised, so a subscriber may
                    // start a new operation from inside the handler.
                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                    if (TaskStateChanged != null)
                        TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));

                    Exception error = null;
                    if (e != null)
                    {
                        try
                        {
                            // A failed save is logged and handed to the subscriber as the error of
                            // the completion event. It is not thrown from the event thread.
                            m_CurrentSDCardSessionMessageStack.Save(m_CanLogFromSDCardFileName);
                        }
                        catch (Exception ex)
                        {
                            ServiceManagementController.Log.WriteEntry(this,
                            AppLogEntryType.Error, 
                            string.Format("Error saving {0}. ", 
                                m_CanLogFromSDCardFileName), ex);

                            error = ex;
                        }
                    }

                    if (SaveCanLogFilesFromSDCardCompleted != null)
                        SaveCanLogFilesFromSDCardCompleted(this,
                            new GetAllLogFilesCompletedEventArgs(m_CurrentSDCardSessionMessageStack, error, 
                                                                 error != null, null));
                }
            }
        }


        /// <summary>
        /// Methode zum Starten einen Tasks, der die Übertragung der "ExtendedMessageStack" von einer oder mehreren Einheiten startet. 
        /// Die relevanten Daten der Einheiten werden über den DentalUnitNetworkDevice erfasst. Zusätzlich werden Eventhandler eingebunden, 
        /// damit diese ausgelöst werden, wenn der Task beendet, neue Meldungen empfangen oder der Live-Log-Modus verlassen wird.
        /// </summary>
        /// <param name="dentalUnits">Auflistung der Einheiten, die ans Netzwerk verbunden sind</param>
        public void StartLiveLogAsync(IEnumerable<DentalUnitNetworkDevice> dentalUnits)
        {
            if (dentalUnits == null) throw new ArgumentNullException("dentalUnits");
            if (m_CurrentTask.TaskState != ServiceManagementTaskState.StandBy)
                throw new System.InvalidOperationException("Async operation not completed: "
                                                           + m_CurrentTask.Operation);
            m_Clients.Clear();
            m_ProtocolError = false;
            m_CurrentNetworkSessionMessageStack = new ExtendedMessageStack();
            // Held until the count below is set: a start that completes early waits for it in
            // Client_StartLiveLogCompleted.
            lock (SyncLock)
            {
            foreach (DentalUnitNetworkDevice dentalUnitNetworkDevice in dentalUnits)
            {
                ServiceManagementClient client = new ServiceManagementClient(dentalUnitNetworkDevice);
                m_Clients.Add(client);
                client.ConnectionStateChanged += Client_ConnectionStateChanged;
                client.TaskStateChanged += Client_TaskStateChanged;
                client.LiveLogUpdated += Client_LiveLogDataReceived;
                client.UnitConfigurationUpdated += Client_UnitConfigurationUpdated;
                client.StartLiveLogCompleted += Client_StartLiveLogCompleted;
                client.StopExtendedLiveLogCompleted += Client_StopExtendedLiveLogCompleted;
                client.StartExtendedLiveLogAsync();
            }
            // The number of units whose live-log start is still pending.
            // Client_StartLiveLogCompleted counts it down and reports the overall result only once
            // it reaches zero.
            m_UnitsStartingLiveLog = m_Clients.Count;
            }
        }

        /// <summary>
        /// On process exit the controller calls StopCurrentAction. The handler stays subscribed for
        /// the life of the AppDomain, which keeps the controller alive.
        /// </summary>
        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Trace.WriteLine("Domain Exiting. Closing All Open Connections");
            this.StopCurrentAction();
        }

        private void Client_UnitConfigurationUpdated(object sender, UnitConfigurationUpdatedEventArgs e)
        {
            lock (SyncLock)
            {
                if (UnitConfigurationUpdated != null)
                    UnitConfigurationUpdated(sender, e);
            }
        }

        private void Client_MessageStackUpdated(object sender, MessageStackUpdatedEventArgs e)
        {
            lock (SyncLock)
            {
                if (ServiceMessagesUpdated != null)
                    ServiceMessagesUpdated(sender, e);
            }
        }

        private void Client_ServiceProtocolsUpdated(object sender, ServiceProtocolsUpdatedEventArgs e)
        {
            lock (SyncLock)
            {
                if (ServiceProtocolsUpdated != null)
                    ServiceProtocolsUpdated(sender, e);
            }
        }

        private void Client_GetExtendedMessageStackCompleted(object sender,
            GetExtendedMessageStackCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                if (m_CurrentNetworkSessionMessageStack != null && e != null && e.MessageStack != null)
                    m_CurrentNetworkSessionMessageStack.Merge(e.MessageStack);
                ((ServiceManagementClient) sender).ConnectionStateChanged -= Client_ConnectionStateChanged;
                ((ServiceManagementClient) sender).TaskStateChanged -= Client_TaskStateChanged;
                ((ServiceManagementClient) sender).GetExtendedMessageStackCompleted -=
                    Client_GetExtendedMessageStackCompleted;
                ((ServiceManagementClient) sender).MessageStackUpdated -= Client_MessageStackUpdated;
                ((ServiceManagementClient) sender).UnitConfigurationUpdated -= Client_UnitConfigurationUpdated;
                // A protocol error of any unit is remembered for the whole operation and reported
                // after the completion event. The next operation's start clears the flag.
                if (((ServiceManagementClient)sender).ProtocolError)
                {
                    m_ProtocolError = true;
                }
                m_Clients.Remove((ServiceManagementClient) sender);
                // The operation is over only when every unit has answered, whether with or without
                // a result. With no units passed in, this handler never runs and the task state is
                // left as it is.
                if (m_Clients.Count == 0)
                {
                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                    if (TaskStateChanged != null)
                        TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));

                    if (GetExtendedMessageStackCompleted != null)
                        GetExtendedMessageStackCompleted(this,
                            new GetExtendedMessageStackCompletedEventArgs(m_CurrentNetworkSessionMessageStack));
                    if(m_ProtocolError)
                        if(ProtocolErrorOccurred != null)
                            ProtocolErrorOccurred(this,EventArgs.Empty);
                }
            }
        }

        private void Client_GetAllLogFilesCompleted(object sender, GetCanLogFilesCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                if (m_CurrentNetworkSessionMessageStack != null && e != null && e.MessageStack != null)
                    m_CurrentNetworkSessionMessageStack.Merge(e.MessageStack);

                // A sender that is not a ServiceManagementClient is skipped, but the emptiness
                // check still runs, so a stray call can also finish the operation.
                ServiceManagementClient client = sender as ServiceManagementClient;
                if (client != null)
				{
                    client.ConnectionStateChanged -= Client_ConnectionStateChanged;
                    client.TaskStateChanged -= Client_TaskStateChanged;
                    client.GetCanLogFilesCompleted -= Client_GetAllLogFilesCompleted;
                    client.SaveCanLogFilesProgressChanged -= Client_GetCanLogFilesProgressChanged;
                    if (client.ProtocolError)
                    {
                        m_ProtocolError = true;
                    } 
                    m_Clients.Remove(client);
				}
				if (m_Clients.Count == 0)
				{
					m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
					if (TaskStateChanged != null)
						TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));

                    Exception error = null;
					// A null argument means there is no result to save. The completion is still
					// raised with an empty error.
					if (e != null)
					{
						try
						{
							// The merged network stack is saved under the name given to
							// SaveCanLogFilesAsync.
							m_CurrentNetworkSessionMessageStack.Save(m_CanLogFileName);
						}
            	        catch (Exception ex)
						{
							Log.WriteEntry(this,
							AppLogEntryType.Error, 
							string.Format("Error saving {0}. ", 
								m_CanLogFileName), ex);

						  error = ex;	
						}
					}
					
					if (SaveCanLogFilesCompleted != null)
						SaveCanLogFilesCompleted(this,
							new GetAllLogFilesCompletedEventArgs(m_CurrentNetworkSessionMessageStack, error, 
																 error != null, null));

                    if(m_ProtocolError)
                    {
                        if (ProtocolErrorOccurred != null)
                            ProtocolErrorOccurred(this, EventArgs.Empty);
                    }
				}
			}
		}
        
        private void Client_ReadServiceDataCompleted(object sender, ReadServiceXMLFileCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                if (m_CurrentSDCardSessionMessageStack != null && e != null && e.MessageStack != null)
                    m_CurrentSDCardSessionMessageStack.Merge(e.MessageStack);

                ServiceFileReaderClient client = sender as ServiceFileReaderClient;
                if (client != null)
                {
                    client.TaskStateChanged -= Client_TaskStateChanged;
                    client.GetServiceDataCompleted -= Client_ReadServiceDataCompleted;
                    client.MessageStackUpdated -= Client_MessageStackUpdated;
                    client.UnitConfigurationUpdated -= Client_UnitConfigurationUpdated;
                    m_ClientsFileReader.Remove(client);
                }
                if (m_ClientsFileReader.Count == 0)
                {
                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                    if (TaskStateChanged != null)
                        TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));

                    if (ReadServiceXMLFilesCompleted != null)
                        ReadServiceXMLFilesCompleted(this,
                            new ReadServiceXMLFileCompletedEventArgs(
                                m_CurrentSDCardSessionMessageStack));
                }
            }
        }
        
        private void Client_GetUnitConfigurationCompleted(object sender,
                                                          GetUnitConfigurationCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                // Configurations are merged into one DataSet. The row handling follows
                // DataSet.Merge and the schemas the units deliver.
                if (m_CurrentUnitConfiguration != null && e != null && e.UnitConfiguration != null)
                    m_CurrentUnitConfiguration.Merge(e.UnitConfiguration);
                ((ServiceManagementClient) sender).ConnectionStateChanged -= Client_ConnectionStateChanged;
                ((ServiceManagementClient) sender).TaskStateChanged -= Client_TaskStateChanged;
                ((ServiceManagementClient) sender).UnitConfigurationUpdated -= Client_UnitConfigurationUpdated;
                ((ServiceManagementClient) sender).GetUnitConfigurationCompleted -= Client_GetUnitConfigurationCompleted;
                if (((ServiceManagementClient)sender).ProtocolError)
                {
                    m_ProtocolError = true;
                }
                m_Clients.Remove((ServiceManagementClient) sender);
                if (m_Clients.Count == 0)
                {
                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                    if (TaskStateChanged != null)
                        TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));
                    if(GetUnitConfigurationCompleted != null)
                        GetUnitConfigurationCompleted(this, 
                                                      new GetUnitConfigurationCompletedEventArgs(m_CurrentUnitConfiguration));
                    if(m_ProtocolError)
                        if(ProtocolErrorOccurred != null)
                            ProtocolErrorOccurred(this,EventArgs.Empty);
                }
            }
        }

        private void Client_LiveLogDataReceived(object sender, MessageStackUpdatedEventArgs e)
        {
            lock (SyncLock)
            {
                if (LiveLogUpdated != null)
                    LiveLogUpdated(sender, e);
            }
        }
        private void Client_StartLiveLogCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                // Every client decrements the counter, whether its start succeeded or failed, so
                // the final report comes exactly once after all units have answered.
                m_UnitsStartingLiveLog--;
                // A unit that failed to start is unhooked and dropped from m_Clients. Units that
                // started stay subscribed until Client_StopExtendedLiveLogCompleted removes them.
                if (e.Error != null)
                {
                    ((ServiceManagementClient) sender).ConnectionStateChanged -= Client_ConnectionStateChanged;
                    ((ServiceManagementClient) sender).TaskStateChanged -= Client_TaskStateChanged;
                    ((ServiceManagementClient) sender).LiveLogUpdated -= Client_LiveLogDataReceived;
                    ((ServiceManagementClient) sender).UnitConfigurationUpdated -= Client_UnitConfigurationUpdated;
                    ((ServiceManagementClient) sender).StartLiveLogCompleted -= Client_StartLiveLogCompleted;
                    ((ServiceManagementClient) sender).StopExtendedLiveLogCompleted -=
                        Client_StopExtendedLiveLogCompleted;
                    if (((ServiceManagementClient) sender).ProtocolError)
                    {
                        m_ProtocolError = true;
                    }
                    m_Clients.Remove((ServiceManagementClient) sender);
                }
                if (m_UnitsStartingLiveLog == 0)
                {
                    // The overall start counts as failed only when no unit is left running. A
                    // partial start reports success and goes on with the remaining units.
                    if (StartLiveLogCompleted != null)
                        StartLiveLogCompleted(this,
                                              new AsyncCompletedEventArgs(m_Clients.Count == 0 ? new Exception() : null, false,
                                                                          null));
                    // The task moves to LiveLogRunning while at least one unit is left. Otherwise
                    // it returns to StandBy so that a new operation can be started.
                    if (m_Clients.Count > 0)
                    {
                        m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogRunning;
                        if (TaskStateChanged != null)
                            TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));
                    }
                    else
                    {
                        m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                        if (TaskStateChanged != null)
                            TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));
                    }
                    if (m_ProtocolError)
                        if (ProtocolErrorOccurred != null)
                            ProtocolErrorOccurred(this, EventArgs.Empty);
                }
            }
        }

        private void Client_StopExtendedLiveLogCompleted(object sender, GetExtendedMessageStackCompletedEventArgs e)
        {
            lock (SyncLock)
            {
                // The stack from each stopped unit is added to the session stack started in
                // StartLiveLogAsync.
                if (m_CurrentNetworkSessionMessageStack != null)
                {
                    m_CurrentNetworkSessionMessageStack.Merge(e.MessageStack);
                }
                ((ServiceManagementClient) sender).ConnectionStateChanged -= Client_ConnectionStateChanged;
                ((ServiceManagementClient) sender).TaskStateChanged -= Client_TaskStateChanged;
                ((ServiceManagementClient) sender).LiveLogUpdated -= Client_LiveLogDataReceived;
                ((ServiceManagementClient) sender).UnitConfigurationUpdated -= Client_UnitConfigurationUpdated;
                ((ServiceManagementClient) sender).StartLiveLogCompleted -= Client_StartLiveLogCompleted;
                ((ServiceManagementClient) sender).StopExtendedLiveLogCompleted -=
                    Client_StopExtendedLiveLogCompleted;
                m_Clients.Remove((ServiceManagementClient) sender);
                // The stopped stack is delivered only after the last unit has stopped. Until then
                // the task keeps its live-log state.
                if (m_Clients.Count == 0)
                {
                    m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                    if (TaskStateChanged != null)
                        TaskStateChanged(sender, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));
                    if (StopExtendedLiveLogCompleted != null)
                        StopExtendedLiveLogCompleted(this,
                                                     new GetExtendedMessageStackCompletedEventArgs(m_CurrentNetworkSessionMessageStack));
                }
            }
        }

        private void Client_TaskStateChanged(object sender, TaskStateChangedEventArgs e)
        {
            lock (SyncLock)
            {
                // Client states are mapped onto the single controller task. With several units,
                // the last reported state wins.
                switch (e.TaskState)
                {
                    case ServiceManagementTaskState.StandBy:
                        if (!(sender is ServiceManagementClient) && !(sender is ServiceFileReaderClient))
                            throw new InvalidCastException("Der Typ der Variable sender entsprach nicht dem erwarteten Typ (ServiceManagementClient oder ServiceFileReaderClient)");
                        // A unit going to StandBy resets the controller only when no network
                        // clients and no file reader clients are left.
                        if (m_Clients.Count == 0 && m_ClientsFileReader.Count == 0)
                            m_CurrentTask.TaskState = ServiceManagementTaskState.StandBy;
                        break;
                    case ServiceManagementTaskState.GetMessageStackRequested:
                        m_CurrentTask.TaskState = ServiceManagementTaskState.GetMessageStackRequested;
                        break;
                    case ServiceManagementTaskState.LiveLogStartRequested:
                        m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogStartRequested;
                        break;
                    case ServiceManagementTaskState.LiveLogPause:
                        m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogPause;
                        break;
                    case ServiceManagementTaskState.LiveLogStopRequested:
                        m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogStopRequested;
                        break;
                    // An interrupted unit is stopped at once. Its stop completion then merges its
                    // stack and removes it like a normal stop.
                    case ServiceManagementTaskState.LiveLogInterrupted:
                        {
                            ServiceManagementClient interruptedClient = sender as ServiceManagementClient;
                            if (interruptedClient == null)
                                throw new InvalidCastException("Der Typ der Variable sender entsprach nicht dem erwarteten Typ {ServiceManagementClient)");
                            interruptedClient.StopExtendedLiveLogAsync(m_CurrentNetworkSessionMessageStack.ResultDirectory);
                        }
                        break;
                    // LiveLogRunning from a single unit is ignored. The controller enters it in
                    // Client_StartLiveLogCompleted only after every unit has answered.
                    case ServiceManagementTaskState.LiveLogRunning:
                        break;
                    default:
                        m_CurrentTask.TaskState = e.TaskState;
                        break;
                }
                // Every client state change is passed on to subscribers, including those that do
                // not change the controller state.
                if (TaskStateChanged != null)
                    TaskStateChanged(sender, e);
            }
        }

        private void Client_ConnectionStateChanged(object sender, EventArgs e)
        {
            if (ConnectionStateChanged != null)
                ConnectionStateChanged(sender, e);
        }

        public void StopExtendedLiveLogAsync()
        {
            // Stopping acts only while the live log is running or paused. In any other state it
            // does nothing and raises no event.
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogRunning ||
                m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogPause)
            {
                // A copy: a unit whose stop completes is removed from m_Clients meanwhile.
                foreach (ServiceManagementClient client in m_Clients.ToArray())
                {
                    client.StopExtendedLiveLogAsync(m_CurrentNetworkSessionMessageStack.ResultDirectory);
                }
            }
        }
        public void PauseLiveLog()
        {
            // Pausing acts only from LiveLogRunning. The controller state follows through the
            // clients' LiveLogPause notifications.
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogRunning)
            {
                foreach (ServiceManagementClient client in m_Clients)
                {
                    client.PauseLiveLog();
                }
            }
        }
        public void ResumeLiveLog()
        {
            if (m_CurrentTask.TaskState == ServiceManagementTaskState.LiveLogPause)
            {
                // The last resumed client serves as the event sender. It stays null if no clients
                // are left.
                ServiceManagementClient lastClient = null;
                foreach (ServiceManagementClient client in m_Clients)
                {
                    lastClient = client;
                    client.ResumeLiveLog();
                }
                // The state is set here rather than waiting for the clients, because client
                // LiveLogRunning events are ignored by Client_TaskStateChanged.
                m_CurrentTask.TaskState = ServiceManagementTaskState.LiveLogRunning;
                if (TaskStateChanged != null)
                    TaskStateChanged(lastClient, new TaskStateChangedEventArgs(m_CurrentTask.TaskState));
            }
        }
        #endregion Task Function

        #region Events
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn das Abrufen des ExtendedMessageStack beendet wurde.
        /// </summary>
        public event EventHandler<GetExtendedMessageStackCompletedEventArgs> GetExtendedMessageStackCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn das Speichern der Log-Dateien beendet wurde.
        /// </summary>
        public event EventHandler<GetAllLogFilesCompletedEventArgs> SaveCanLogFilesCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn das Speichern der Log-Dateien von der SD-Karte beendet wurde.
        /// Hinweis: 
        /// ACHTUNG: idealerweise kann jetzt ein neuer Request über SaveCanLogFilesFromSd gesendet werden!!!
        /// </summary>
        public event EventHandler<GetAllLogFilesCompletedEventArgs> SaveCanLogFilesFromSDCardCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, während der Fortschritt der Abspeicherung aller can.log-Dateien voranschreitet.
        /// </summary>
        public event EventHandler<GetCanLogFilesProgressChangedEventArgs> SaveCanLogFilesProgressChanged;

        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn die Konfiguration der Dental-Unit gelesen wurde.
        /// </summary>
        public event EventHandler<GetUnitConfigurationCompletedEventArgs> GetUnitConfigurationCompleted;
        /// <summary>
        /// Ereignis, um den aktuellen Live-Log zu beenden und den erstellten ExtendedMessage-Stack auszugeben.
        /// </summary>
        public event EventHandler<GetExtendedMessageStackCompletedEventArgs> StopExtendedLiveLogCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn das Einlesen der XML-Dateien beendet wurde.
        /// </summary>
        public event EventHandler<ReadServiceXMLFileCompletedEventArgs> ReadServiceXMLFilesCompleted;
        private event EventHandler EasyTouchLogFilesUpdated;
        private event EventHandler EasyTouchLogFilesCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn neue Einheiten-Konfigurationsdaten von den Einheiten gelesen werden.
        /// </summary>
        public event EventHandler<UnitConfigurationUpdatedEventArgs> UnitConfigurationUpdated;

        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn neue Servicemeldungsdaten von den Einheiten gelesen werden.
        /// Hierbei wird im Gegensatz zum LiveLogUpdated-Event beides zurückgesendet: 
        /// der alte Message Stack und der kommnulierte neue Message-Stack.
        /// </summary>
        public event EventHandler<MessageStackUpdatedEventArgs> ServiceMessagesUpdated;

        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn neue Protokolldaten von den Einheiten gelesen werden.
        /// </summary>
        public event EventHandler<ServiceProtocolsUpdatedEventArgs> ServiceProtocolsUpdated;

        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn neue Live-Log-Daten von den Einheiten gelesen werden.
        /// Hierbei wird im Gegensatz zu ServiceMessagesUpdated-Event nur der neue 
        /// kommunilierte neue Message-Stack zurückgesendet.
        /// </summary>
        public event EventHandler<MessageStackUpdatedEventArgs> LiveLogUpdated;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn das Starten des Live-Logs abgeschlossen wurde.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> StartLiveLogCompleted;
        /// <summary>
        /// Ereignis, das ausgelöst wird, wenn sich der Task-Status geändert hat.
        /// </summary>
        public event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;
        /// <summary>
        /// Ereignisss, das ausgelöst wird, wenn sich der Connection-Status geträndert hat.
        /// </summary>
        public event EventHandler ConnectionStateChanged;
        #endregion Events

        /// <summary>
        /// Methode zum Beenden der Funktionalität des ServiceManagementControllers
        /// </summary>
        public void StopCurrentAction()
        {
            // Each network client is asked to close its connection, without waiting for it.
            foreach (ServiceManagementClient client in m_Clients.ToArray())
            {
                client.StopAllActivities();
            }
        }
        /// <summary>
        /// This only sets a flag on each network client. The clients then end their work and raise
        /// their normal completion events.
        /// </summary>
        public void CancelSaveCanLog()
        {
            foreach(ServiceManagementClient client in m_Clients.ToArray())
            {
                client.Cancel = true;
            }
        }
    }
}
