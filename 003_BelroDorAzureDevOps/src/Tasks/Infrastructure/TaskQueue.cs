/*
 * Holds pending tasks in a list used as a queue: tasks are taken from the front, and can be pushed
 * to the front or ahead of a placeholder. Tasks are built through the container with the given
 * arguments. Types marked as on-demand resolved, and every conditioned task, are wrapped in
 * OnDemandResolvedTask so the real task is created later.
 */
using System;
using System.Collections.Generic;
using BoDi;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    public class TaskQueue
    {
        private readonly IObjectContainer _container;
        private readonly List<IBelroDorTask> _taskQueue = new List<IBelroDorTask>(500);

        public TaskQueue(IObjectContainer container)
        {
            _container = container;
        }
        
        public IBelroDorTask EnqueueTask<TTask>(params object[] args) where TTask : IBelroDorTask
        {
            IBelroDorTask task;
            if (BelroDorTaskAttribute.IsOnDemandResolved(typeof (TTask)))
                task = _container.CreateWithResolvedArgs<OnDemandResolvedTask<TTask>>(new object[] { args });
            else
                task = _container.CreateWithResolvedArgs<TTask>(args);
            EnqueueTask(task);
            return task;
        }

        public IBelroDorTask EnqueueConditionedTask<TTask>(Func<SynchronizationContext, bool> condition, params object[] args)
            where TTask : IBelroDorTask
        {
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
            if (_taskQueue.Count == 0)
            {
                return null;
            }

            var task = _taskQueue[0];
            // RemoveAt(0) shifts every remaining item, so each dequeue costs time in proportion to
            // the queue length.
            _taskQueue.RemoveAt(0);
            return task;
        }

        public void EnqueueTasksToFront(IEnumerable<IBelroDorTask> tasks)
        {
            _taskQueue.InsertRange(0, tasks);
        }

        public void EnqueueTasksBefore(IPlaceholderTask placeholder, IEnumerable<IBelroDorTask> tasks)
        {
            // IndexOf uses equality and finds the first occurrence of the placeholder; the
            // inserted tasks end up directly before it, in the order given.
            int placeholderIndex = _taskQueue.IndexOf(placeholder);
            if (placeholderIndex < 0)
                throw new InvalidOperationException("Unable to find placeholder to queue tasks before");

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
