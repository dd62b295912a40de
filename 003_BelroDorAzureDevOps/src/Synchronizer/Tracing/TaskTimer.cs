/*
 * Measures task durations with wall-clock time. The first StartTask fixes the overall start; each
 * EndTask stores one task's duration, and the last ten stored durations feed the average.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public class TaskTimer
    {
        private readonly List<TimeSpan> _taskTimes = new List<TimeSpan>(500);

        private const int TASK_DURATION_SAMPLING = 10;

        private DateTime? _startTime;
        private DateTime? _taskStartTime;
        private DateTime? _taskEndTime;

        /// <summary>
        /// Zero before any task starts, elapsed time up to now until the first task ends, and after
        /// that time up to the most recent EndTask, even while a later task is running.
        /// </summary>
        public TimeSpan TotalDuration
        {
            get
            {
                if (!_startTime.HasValue)
                    return TimeSpan.Zero;

                if (!_taskEndTime.HasValue)
                    return DateTime.Now - _startTime.Value;
                
                return _taskEndTime.Value - _startTime.Value;
            }
        }

        public TimeSpan AverageTaskDuration
        {
            get
            {
                // Only the last ten durations are averaged, e.g. with 12 stored the first 2 are
                // skipped. Average throws on an empty list, so this needs at least one completed
                // task.
                var samples = _taskTimes.Count <= TASK_DURATION_SAMPLING 
                    ? _taskTimes : _taskTimes.Skip(_taskTimes.Count - TASK_DURATION_SAMPLING);
                return new TimeSpan((long) samples.Average(d => d.Ticks));
            }
        }

        public void StartTask()
        {
            _taskStartTime = DateTime.Now;
            if (!_startTime.HasValue)
                _startTime = _taskStartTime;
        }

        /// <summary>
        /// The end time is set even without a matching start, in which case zero is returned and
        /// nothing is recorded.
        /// </summary>
        public TimeSpan EndTask()
        {
            _taskEndTime = DateTime.Now;

            if (!_taskStartTime.HasValue)
                return TimeSpan.Zero;

            TimeSpan taskTime = _taskEndTime.Value - _taskStartTime.Value;
            _taskStartTime = null;
            _taskTimes.Add(taskTime);
            return taskTime;
        }
    }
}
