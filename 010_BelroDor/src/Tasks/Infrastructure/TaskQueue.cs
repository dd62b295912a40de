/*
 * Keeps the ordered list of tasks that a runner takes from the front, one at a time. Tasks can be
 * added at the end, at the very front, or just before a placeholder marker. Typed overloads build
 * tasks through the container from the caller's arguments. On-demand and conditioned variants wrap
 * the type in OnDemandResolvedTask, so the real task is built later. The 'before' methods need the
 * placeholder to be in the queue already and throw InvalidOperationException otherwise.
 */
using System;
using System.Collections.Generic;
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Tasks.Infrastructure
{
    public class TaskQueue
    {
        private readonly IObjectContainer _container;
        /// <summary>
        /// The initial capacity of 500 only pre-sizes the list; the queue can grow past it.
        /// </summary>
        private readonly List<IBelroDorTask> _taskQueue = new List<IBelroDorTask>(500);

        public TaskQueue(IObjectContainer container)
        {
            _container = container;
        }

        private IBelroDorTask CreateConditionedTask<TTask>(Func<CommandContext, bool> condition, object[] args) where TTask : IBelroDorTask
        {
            // args is wrapped in another array so that the container passes it as the single
            // object[] argument of OnDemandResolvedTask's constructor, rather than spreading its
            // items.
            var task = _container.CreateWithResolvedArgs<OnDemandResolvedTask<TTask>>(new object[] { args });
            task.Condition = condition;
            return task;
        }

        #region Dequeue

        /// <summary>
        /// Returns null on an empty queue instead of throwing, so callers can loop until they get
        /// null.
        /// </summary>
        public IBelroDorTask DequeueTask()
        {
            if (_taskQueue.Count == 0)
                return null;

            var task = _taskQueue[0];
            // RemoveAt(0) shifts every remaining item, so each dequeue costs time in proportion to
            // the queue's length.
            _taskQueue.RemoveAt(0);
            return task;
        }

        #endregion

        #region Queue at end

        public void EnqueueTask(IBelroDorTask task)
        {
            _taskQueue.Add(task);
        }

        public IBelroDorTask EnqueueTask<TTask>(params object[] args) where TTask : IBelroDorTask
        {
            IBelroDorTask task;
            // Types marked OnDemandResolved are wrapped and built later. Other types are built now
            // with args.
            if (BelroDorTaskAttribute.IsOnDemandResolved(typeof(TTask)))
                task = _container.CreateWithResolvedArgs<OnDemandResolvedTask<TTask>>(new object[] { args });
            else
                task = _container.CreateWithResolvedArgs<TTask>(args);
            EnqueueTask(task);
            return task;
        }

        public IBelroDorTask EnqueueConditionedTask<TTask>(Func<CommandContext, bool> condition, params object[] args) where TTask : IBelroDorTask
        {
            var task = CreateConditionedTask<TTask>(condition, args);
            EnqueueTask(task);
            return task;
        }

        #endregion

        #region Queue before

        public void EnqueueTasksBefore(IPlaceholderTask placeholder, IEnumerable<IBelroDorTask> tasks)
        {
            var placeholderIndex = _taskQueue.IndexOf(placeholder);
            if (placeholderIndex < 0)
                throw new InvalidOperationException("Unable to find placeholder to queue tasks before");

            // The tasks keep their given order and land directly before the first match of the
            // placeholder. For example, [A, P, B] plus [X, Y] gives [A, X, Y, P, B].
            _taskQueue.InsertRange(placeholderIndex, tasks);
        }

        public void EnqueueTaskBefore(IPlaceholderTask placeholder, IBelroDorTask task)
        {
            EnqueueTasksBefore(placeholder, new[] { task });
        }

        /// <summary>
        /// Unlike EnqueueTask&lt;TTask&gt;, this ignores the OnDemandResolved flag and always
        /// builds the task at once.
        /// </summary>
        public void EnqueueTaskBefore<TTask>(IPlaceholderTask placeholder, params object[] args) where TTask : IBelroDorTask
        {
            var task = _container.CreateWithResolvedArgs<TTask>(args);

            EnqueueTaskBefore(placeholder, task);
        }

        public IBelroDorTask EnqueueConditionedTaskBefore<TTask>(IPlaceholderTask placeholder, Func<CommandContext, bool> condition, params object[] args) where TTask : IBelroDorTask
        {
            var task = CreateConditionedTask<TTask>(condition, args);

            EnqueueTaskBefore(placeholder, task);
            return task;
        }

        #endregion

        #region Queue as next

        public void EnqueueTasksAsNext(IEnumerable<IBelroDorTask> tasks)
        {
            // The tasks go ahead of everything already queued, in their given order. For example,
            // [A, B] plus [X, Y] gives [X, Y, A, B].
            _taskQueue.InsertRange(0, tasks);
        }

        public void EnqueueTaskAsNext(IBelroDorTask task)
        {
            EnqueueTasksAsNext(new[] { task });
        }

        /// <summary>
        /// Like EnqueueTaskBefore&lt;TTask&gt;, this builds the task at once even for
        /// OnDemandResolved types.
        /// </summary>
        public void EnqueueTaskAsNextWithArgs<TTask>(params object[] args) where TTask : IBelroDorTask
        {
            var task = _container.CreateWithResolvedArgs<TTask>(args);
            EnqueueTaskAsNext(task);
        }

        public IBelroDorTask EnqueueConditionedTaskAsNext<TTask>(Func<CommandContext, bool> condition, params object[] args) where TTask : IBelroDorTask
        {
            var task = CreateConditionedTask<TTask>(condition, args);
            EnqueueTaskAsNext(task);
            return task;
        }

        #endregion


        public bool ContainsTask(IBelroDorTask task)
        {
            return _taskQueue.Contains(task);
        }

        /// <summary>
        /// Returns the item directly in front of the placeholder: [A, P, B] gives A. It returns
        /// null when the placeholder is first and throws when the placeholder is absent.
        /// </summary>
        public IBelroDorTask GetTaskBefore(IPlaceholderTask placeholder)
        {
            var placeholderIndex = _taskQueue.IndexOf(placeholder);
            if (placeholderIndex < 0)
                throw new InvalidOperationException("Unable to find placeholder to get task before");

            if (placeholderIndex == 0) return null;

            return _taskQueue[placeholderIndex - 1];
        }
    }
}
