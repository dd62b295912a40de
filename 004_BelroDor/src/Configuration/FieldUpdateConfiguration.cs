/*
 * Maps field names to their update settings, passes validation on to each value, and can replace
 * null entries with an update that writes an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration
{
    /// <summary>
    /// Represents the configuration for the field updates during the publishing
    /// </summary>
    public class FieldUpdateConfiguration : Dictionary<string, FieldUpdateValueConfiguration>
    {
        public void CheckConfiguration()
        {
            foreach (var fieldUpdate in this.Values)
            {
                fieldUpdate.CheckConfiguration();
            }
        }

        /// <summary>
        /// Run this before CheckConfiguration, which calls a method on every value and would fail
        /// on a null entry.
        /// </summary>
        public void FixEmptyContainers()
        {
            // The keys are copied first so the loop walks a fixed snapshot while values are
            // replaced.
            foreach (var key in this.Keys.ToArray())
            {
                if (this[key] == null)
                {
                    this[key] = new FieldUpdateValueConfiguration { Value = "" };
                }
            }
        }
    }
}
