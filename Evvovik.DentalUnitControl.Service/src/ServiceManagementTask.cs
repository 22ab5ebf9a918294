/*
 * Tracks one service task's current operation, state and result, plus a tag object whose text
 * names the task. Each setter ignores a value equal to the current one and logs real changes as
 * trace entries. TaskState also raises TaskStateChanged, while Operation and TaskResult refuse
 * some transitions.
 */
using Evvovik.Diagnostics;
using System;
using System.Reflection;

namespace Evvovik.DentalUnitControl.Service {
    internal class ServiceManagementTask {
        internal static readonly IAppLog Log = AppLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private object m_Tag;
        /// <summary>
        /// Used only by the TaskState setter.
        /// </summary>
        private object SyncLock = new Object();
        private ServiceManagementTaskState m_TaskState;
        private ServiceManagementOperation m_Operation;
        private ServiceManagementTaskResult m_TaskResult;

        public override string ToString() {
            if (m_Tag != null) {
                return m_Tag.ToString();
            } else {
                return base.ToString();
            }
        }

        public ServiceManagementTask(object tag) {
            m_Tag = tag;
        }

        internal ServiceManagementOperation Operation {
            get {
                return m_Operation;
            }
            set {
                if (m_Operation != value) {
                    // Only for begin and end
                    if ((m_Operation == ServiceManagementOperation.NOP) || (value == ServiceManagementOperation.NOP)) {
                        m_Operation = value;
                        Log.WriteEntry(this, AppLogEntryType.Trace, "Operation changed: " + m_Operation.ToString());
                    }
                }
            }
        }

        public ServiceManagementTaskState TaskState {
            get { return m_TaskState; }
            set {
                // The change and the TaskStateChanged call both run inside the lock, so handlers
                // run while the lock is held and see states in the order they were set.
                lock (SyncLock) {
                    if (m_TaskState != value) {
                        m_TaskState = value;
                        Log.WriteEntry(this, AppLogEntryType.Trace, "Task sate changed: " + m_TaskState.ToString());
                        if (TaskStateChanged != null) {
                            TaskStateChanged(this, new TaskStateChangedEventArgs(m_TaskState));
                        }
                    }
                }
            }
        }
        public ServiceManagementTaskResult TaskResult {
            get { return m_TaskResult; }
            set {
                // If the task has already an error state, the task cannot be changed to succeeded anymore.
                if (m_TaskResult != value) {
                    // Apart from that rule, every different value is taken; for example, Error may
                    // still become any result other than Succeeded.
                    if ((m_TaskResult != ServiceManagementTaskResult.Error) || (value != ServiceManagementTaskResult.Succeeded)) {
                        m_TaskResult = value;
                        Log.WriteEntry(this, AppLogEntryType.Trace, "Task Result changed: " + m_TaskResult);
                    }
                }
            }
        }

        public event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;
    }
}
