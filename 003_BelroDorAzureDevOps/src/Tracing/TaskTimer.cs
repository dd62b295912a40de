/*
 * Times a sequence of tasks run one after another. StartTask and EndTask bracket each task and
 * record its duration. TotalDuration runs from the first StartTask to the latest EndTask.
 * AverageTaskDuration averages only the most recent ten durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Tracing
{
    public class TaskTimer
    {
        private readonly List<TimeSpan> _taskTimes = new List<TimeSpan>(500);
        private const int TASK_DURATION_SAMPLING = 10;
        private DateTime? _startTime = null;
        private DateTime? _taskStartTime;
        private DateTime? _taskEndTime;

        /// <summary>
        /// Zero before any task starts. While the first task runs it counts up to now; after that
        /// it stays at the last EndTask until the next one.
        /// </summary>
        public TimeSpan TotalDuration
        {
            get
            {
                if (_startTime == null)
                    return TimeSpan.Zero;
                return (_taskEndTime ?? DateTime.Now) - _startTime.Value;
            }
        }

        public TimeSpan AverageTaskDuration
        {
            get
            {
                // With 15 recorded tasks, Skip(5) keeps the last 10. With no tasks, LINQ Average
                // throws InvalidOperationException, so call only after one EndTask.
                var sample = _taskTimes.Count <= TASK_DURATION_SAMPLING ? _taskTimes : _taskTimes.Skip(_taskTimes.Count - TASK_DURATION_SAMPLING);
                return new TimeSpan((long)sample.Average(d => d.Ticks));
            }
        }

        public void StartTask()
        {
            _taskStartTime = DateTime.Now;
            if (_startTime == null)
                _startTime = _taskStartTime;
        }

        /// <summary>
        /// Without a matching StartTask this returns zero and records nothing, though it still
        /// moves the end time used by TotalDuration. Clearing the start makes a second EndTask
        /// return zero.
        /// </summary>
        public TimeSpan EndTask()
        {
            _taskEndTime = DateTime.Now;
            if (_taskStartTime == null)
                return TimeSpan.Zero;
            var taskTime = _taskEndTime.Value - _taskStartTime.Value;
            _taskStartTime = null;
            _taskTimes.Add(taskTime);
            return taskTime;
        }
    }
}
