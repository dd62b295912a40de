/*
 * Marks a task class or interface with a numeric level and two flags, and reads that attribute
 * from a type by reflection. Each static helper falls back when the type has no attribute: null
 * for the level and false for both flags. Task bases, OnDemandResolvedTask and TaskQueue call
 * these helpers.
 */
using System;
using System.Reflection;

namespace BelroDor.Tasks.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class BelroDorTaskAttribute : Attribute
    {
        public BelroDorTaskAttribute(int level)
        {
            Level = level;
        }

        public int Level { get; }

        /// <summary>
        /// TaskQueue.EnqueueTask&lt;TTask&gt; reads this flag. When it is set, the queue wraps the
        /// type in OnDemandResolvedTask instead of building the task at once.
        /// </summary>
        public bool OnDemandResolved { get; set; }

        public bool RunForFailedAndQuit { get; set; }

        private static BelroDorTaskAttribute GetAttribute(Type type)
        {
            return (BelroDorTaskAttribute)Attribute.GetCustomAttribute(type, typeof(BelroDorTaskAttribute));
        }

        public static int? GetTaskLevel(Type type)
        {
            return GetAttribute(type)?.Level;
        }

        public static bool IsOnDemandResolved(Type type)
        {
            return GetAttribute(type)?.OnDemandResolved ?? false;
        }

        public static bool GetRunForFailedAndQuit(Type type)
        {
            return GetAttribute(type)?.RunForFailedAndQuit ?? false;
        }
    }
}
