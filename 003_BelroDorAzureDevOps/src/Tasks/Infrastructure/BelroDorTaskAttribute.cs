/*
 * Marks task classes with a numeric level and two flags. Its static helpers read those values from
 * a type through reflection, giving null or false when the type has no attribute.
 */
using System;
using System.Reflection;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BelroDorTaskAttribute : Attribute
    {
        public int Level { get; }

        public bool OnDemandResolved { get; set; }

        public bool RunForFailedAndQuit { get; set; }

        public BelroDorTaskAttribute(int level)
        {
            Level = level;
        }

        private static BelroDorTaskAttribute GetAttribute(Type type) =>
            (BelroDorTaskAttribute) Attribute.GetCustomAttribute(type, typeof (BelroDorTaskAttribute));

        /// <summary>
        /// Returns null instead of throwing for a type without the attribute, so each caller
        /// decides how to handle a missing level.
        /// </summary>
        public static int? GetTaskLevel(Type type)
        {
            return GetAttribute(type)?.Level;
        }

        public static bool IsOnDemandResolved(Type type)
        {
            return GetAttribute(type)?.OnDemandResolved == true;
        }

        public static bool GetRunForFailedAndQuit(Type type)
        {
            return GetAttribute(type)?.RunForFailedAndQuit == true;
        }
    }
}
