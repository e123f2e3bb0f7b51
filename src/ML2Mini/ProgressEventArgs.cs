/*
 * Event data that reports how far a task has progressed. The task kind and progress value are set
 * in the constructor and are read-only afterwards.
 */
using System;

namespace ML2Mini
{
    public class ProgressEventArgs : EventArgs
    {
        public enum TaskType
        {
            GenerateSequence
        }
        TaskType task;
        public TaskType taskType
        {
            get { return task; }
            private set { task = value; }
        }

        float prog;
        public float progress
        {
            get { return prog; }
            private set { prog = value; }
        }

        /// <summary>
        /// The progress value is stored as given, with no range check or scaling.
        /// </summary>
        public ProgressEventArgs(TaskType taskType, float progress)
        {
            this.taskType = taskType;
            this.progress = progress;
        }
    }
}
