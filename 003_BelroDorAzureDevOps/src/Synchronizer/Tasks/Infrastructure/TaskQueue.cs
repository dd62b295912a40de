/*
 * Keeps pending tasks in a list used as a queue: tasks are appended at the end, taken from the
 * front, and can also be inserted at the front or just before a placeholder task. The generic
 * enqueue methods build tasks through the object container. Types marked for on-demand resolution
 * are wrapped in an OnDemandResolvedTask instead of being created at once.
 */
using System;
using System.Collections.Generic;
using BoDi;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public class TaskQueue
    {
        private readonly IObjectContainer _container;
        private readonly List<IBelroDorTask> _taskQueue = new List<IBelroDorTask>(500);

        public TaskQueue(IObjectContainer container)
        {
            _container = container;
        }

        public IBelroDorTask EnqueueTask<TTask>(params object[] args)
            where TTask : IBelroDorTask
        {
            IBelroDorTask task;
            if (BelroDorTaskAttribute.IsOnDemandResolved(typeof(TTask)))
            {
                // The argument array is wrapped so that it reaches the wrapper's object[] args
                // parameter as one value instead of being spread into separate arguments.
                task = _container.CreateWithResolvedArgs<OnDemandResolvedTask<TTask>>(new object[] { args });
            }
            else
            {
                task = _container.CreateWithResolvedArgs<TTask>(args);
            }

            EnqueueTask(task);
            return task;
        }

        public IBelroDorTask EnqueueConditionedTask<TTask>(Func<SynchronizationContext, bool> condition, params object[] args)
            where TTask : IBelroDorTask
        {
            // Always wrapped, whatever the attribute says, so TTask needs a BelroDorTask level
            // attribute for the wrapper's constructor to succeed.
            var task = _container.CreateWithResolvedArgs<OnDemandResolvedTask<TTask>>(new object[] { args });
            task.Condition = condition;
            EnqueueTask(task);
            return task;
        }

        public void EnqueueTask(IBelroDorTask task)
        {
            _taskQueue.Add(task);
        }

        public IBelroDorTask DequeueTask()
        {
            // An empty queue gives null instead of throwing.
            if (_taskQueue.Count == 0)
                return null;

            var task = _taskQueue[0];
            _taskQueue.RemoveAt(0);
            return task;
        }

        public void EnqueueTasksToFront(IEnumerable<IBelroDorTask> tasks)
        {
            // Inserted as a block in their given order: queue [A, B] plus [X, Y] becomes [X, Y, A,
            // B].
            _taskQueue.InsertRange(0, tasks);
        }

        public void EnqueueTasksBefore(IPlaceholderTask placeholder, IEnumerable<IBelroDorTask> tasks)
        {
            var placeholderIndex = _taskQueue.IndexOf(placeholder);
            if (placeholderIndex < 0)
                throw new InvalidOperationException("Unable to find placeholder to queue tasks before");
            
            // The placeholder stays behind the new tasks, so [A, P, B] with [X, Y] before P
            // becomes [A, X, Y, P, B]. A placeholder that has already been dequeued makes this
            // throw.
            _taskQueue.InsertRange(placeholderIndex, tasks);
        }

        public void EnqueueTaskBefore(IPlaceholderTask placeholder, IBelroDorTask task)
        {
            EnqueueTasksBefore(placeholder, new[] { task });
        }

        public void EnqueueTaskBefore<TTask>(IPlaceholderTask placeholder, params object[] args) where TTask : IBelroDorTask
        {
            var task = _container.CreateWithResolvedArgs<TTask>(args);
            EnqueueTaskBefore(placeholder, task);
        }
    }
}
