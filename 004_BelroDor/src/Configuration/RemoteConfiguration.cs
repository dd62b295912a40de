using System;
using System.Collections.Generic;

namespace BelroDor.Configuration
{
	public class RemoteConfiguration : KnownRemoteConfiguration
	{
	    public AzureDevOpsConfiguration AzureDevOps { get; set; } = new AzureDevOpsConfiguration();

		public RemoteScopeConfiguration Scope { get; set; } = new RemoteScopeConfiguration();

		/// <summary>
		/// Name of the test suite that should contain all test cases. This can be relative to the <see cref="RemoteScopeConfiguration.Project"/> and specified in the same way as in the remote, e.g. $/Team Project/Root Folder/Test Suite Name.
		/// When undefined, the project test suite is used.
		/// </summary>
		[Obsolete("Use remote/scope/testSuite instead")]
		public TestSuiteConfiguration TestSuite { get; set; }

		internal void FixEmptyContainers()
		{
			if (AzureDevOps == null)
			{
				AzureDevOps = new AzureDevOpsConfiguration();
			}
			if (Scope == null)
			{
				Scope = new RemoteScopeConfiguration();
			}
		}

		public override void CheckConfiguration(List<ConfigurationWarning> warnings)
		{
			base.CheckConfiguration(warnings);
			// Runs after the base check so Scope is never null when it is validated below.
			FixEmptyContainers();
			Scope.CheckConfiguration();
		}

		public void SetDefaults(Version compatibilityVersion)
		{
			// Makes sure Scope exists before applying version-dependent defaults to it.
			FixEmptyContainers();
			Scope.SetDefaults(compatibilityVersion);
		}

		internal RemoteConfiguration CloneConnectSettings()
		{
			// Shallow copy: the AzureDevOps, Scope and TestSuite objects are shared with the
			// original, so changing them through the clone also changes the original.
			return (RemoteConfiguration)MemberwiseClone();
		}
	}
}
