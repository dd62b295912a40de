/*
 * Holds pull synchronization switches and the conflict resolution method; CheckConfiguration
 * accepts any values.
 */
using System;

namespace BelroDor.Configuration
{
	public class PullConfiguration
	{
	    public bool Enabled { get; set; }

	    public bool EnableCreatingNewLocalTestCases { get; set; }

	    /// <summary>
	    /// Defaults to true, unlike the other switches, which start false.
	    /// </summary>
	    public bool EnableChangingExistingLocalTestCases { get; set; } = true;

	    public ConflictResolutionMethod ConflictResolution { get; set; }

	    [Obsolete("Use 'synchronization/pull/enableCreatingNewLocalTestCases'")]
		public bool? EnableCreatingScenariosForNewTestCases { get; set; }

		public void CheckConfiguration()
		{
			// currently nothing to check
		}
	}
}
