using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration
{
	/// <summary>
	/// Link settings for the tags that connect scenarios to remote test items; only the tag prefix
	/// is validated.
	/// </summary>
	public class LinkConfiguration
	{
		[Obsolete("Use 'targetType' instead")]
		public string TargetWorkItemType
		{ 
			get; set;
		}

		/// <summary>
		/// Type of the target of the automated test mapping. Most often this will be an item of type 'Test Case'.
		/// </summary>
		public string TargetType { get; set; }

		/// <summary>
		/// The prefix used to identify tags that specify links to test items.
		/// </summary>
		public string TagPrefix { get; set; }

		/// <summary>
		/// Test item link type name 
		/// </summary>
		public string Relationship { get; set; }

		/// <summary>
		/// Template configuration for generating the test link comment. With this you can customize how the link comment looks, you can also disable it by setting an empty value.
		/// </summary> 
		public string LinkTemplate { get; set; }

		/// <summary>
		/// When true, prevents the creation of a link from the target test item to the automated test.
		/// </summary>
		public bool DisableTracking
		{
			get; set; 
		}

		/// <summary>
		/// Checks that tagPrefix is present and then that it is valid, throwing at the first
		/// failure. The emptiness check runs first so that a missing prefix gets its own error
		/// code, not the invalid-prefix one. Warnings are not added here.
		/// </summary>
		public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
		{
			if (string.IsNullOrEmpty(TagPrefix))
			{
				throw new BelroDorConfigurationException(ConfigErrorCode.LinkTagPrefixMissing, "'tagPrefix' for links must be specified");
			}
			if (!BelroDorConfigurationLoader.IsValidTagPrefix(TagPrefix))
			{
				throw new BelroDorConfigurationException(ConfigErrorCode.LinkTagPrefixInvalid, "'tagPrefix' can only contain word characters (letters, numbers, underscore).");
			}
		}
	}
}
