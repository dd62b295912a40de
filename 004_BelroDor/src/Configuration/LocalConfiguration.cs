using System;
using System.Collections.Generic;

namespace BelroDor.Configuration
{
	/// <summary>
	/// ProjectType defaults to "AutoDetect" when the setting is not given.
	/// </summary>
	public class LocalConfiguration
	{
	    public string ProjectType { get; set; } = "AutoDetect";

	    [Obsolete("Use settings on local instead")]
		public FeatureFileSourceConfiguration FeatureFileSource { get; set; }

		public string ProjectFilePath { get; set; }

		public string Folder { get; set; }

		[Obsolete("Use Condition instead")]
		public string Tags { get; set; }

		public string Condition { get; set; }
		public string[] SourceFiles { get; set; }

		[Obsolete("Use 'defaultDocumentLanguage'")]
		public string DefaultFeatureLanguage { get; set; }
		/// <summary>
		/// Can be used to specify a default language for Gherkin documents (and internal YAML format documents). This can be useful if there are some Gherkin documents have no language-header.
		/// </summary>
		public string DefaultDocumentLanguage { get; set; }

		public bool IsType(string type)
		{
			// Case-insensitive with the invariant culture, so "autodetect" matches the default
			// "AutoDetect". Throws if type is null.
			return type.Equals(ProjectType, StringComparison.InvariantCultureIgnoreCase);
		}

		private void FixEmptyContainers()
		{
		}

		/// <summary>
		/// Checks that projectFilePath exists as a file and folder exists as a directory; the last
		/// argument tells the loader which kind to expect.
		/// </summary>
		public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings, BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
		{
			FixEmptyContainers();
			BelroDorConfigurationLoader.CheckPathExists(fileSystemActions, ProjectFilePath, "local/projectFilePath", false);
			BelroDorConfigurationLoader.CheckPathExists(fileSystemActions, Folder, "local/folder", true);
		}
	}
}
