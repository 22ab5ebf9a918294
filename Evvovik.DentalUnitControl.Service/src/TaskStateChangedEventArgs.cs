using System;

namespace Evvovik.DentalUnitControl.Service {
    /// <summary>
    /// Provides data for the <see cref="ServiceManagementTask.TaskStateChanged"/> event.
    /// </summary>
    public class TaskStateChangedEventArgs : EventArgs {
        /// <summary>
        /// Fixed at construction and never reassigned, so every handler of one raise reads the same
        /// state.
        /// </summary>
        private ServiceManagementTaskState m_TaskState;

        /// <summary>
        /// Initializes a new class of <see cref="TaskStateChangedEventArgs"/>. 
        /// </summary>
        /// <param name="taskState">Task state.</param>
        public TaskStateChangedEventArgs(ServiceManagementTaskState taskState) {
            // The value passed in is stored without validation.
            m_TaskState = taskState;
        }

        /// <summary>
        /// Get the task state.
        /// </summary>
        public ServiceManagementTaskState TaskState {
            get { return m_TaskState; }
        }
    }
}
