namespace BelroDor.Configuration
{
	public class PathConfiguration
	{
		/// <summary>
		/// Specifies how test paths are synchronized.
		/// Synchronization of setting test paths during <strong>pull</strong> operation is controlled by this option.
		/// </summary>
		public PathSyncMode Mode { get; set; }

		/// <summary>
		/// The actual path value can be specified with this setting.
		/// </summary>
		public string Value { get; set; }

		public void CheckConfiguration()
		{
			// Only setOnLink needs a value; other modes pass with an empty value. Null and empty
			// strings both count as missing.
			if (Mode == PathSyncMode.SetOnLink && string.IsNullOrEmpty(Value))
			{
				throw new BelroDorConfigurationException(ConfigErrorCode.PathValueMissing, "'value' must be specified if path synchronization mode is set to 'setOnLink'");
			}
		}
	}
}
