/*
 * Marks task classes with an execution level and with whether they are created lazily; the static
 * helpers read the attribute from a type and give null or false when it is absent.
 */
using System;
using System.Reflection;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BelroDorTaskAttribute : Attribute
    {
        public int Level { get; }
        public bool OnDemandResolved { get; set; }

        public BelroDorTaskAttribute(int level)
        {
            Level = level;
        }

        public static int? GetTaskLevel(Type type)
        {
            // Attribute.GetCustomAttribute also searches base classes, so a subclass without its
            // own attribute reports its base class's level.
            var attr = (BelroDorTaskAttribute)Attribute.GetCustomAttribute(type, typeof(BelroDorTaskAttribute));
            return attr?.Level;
        }

        public static bool IsOnDemandResolved(Type type)
        {
            var attr = (BelroDorTaskAttribute)Attribute.GetCustomAttribute(type, typeof(BelroDorTaskAttribute));
            return attr?.OnDemandResolved ?? false;
        }
    }
}
