namespace ELREVIA.Installer.WPF;

/// <summary>String constants for progress units.</summary>
internal static class ProgressUnits
{
	/// <summary>
	/// Unit strings that go with progress values reported for a task.
	/// </summary>
	public const string UNIT_COMPONENT = "CIC";
	public const string UNIT_PACKAGE = "CIP";
	public const string UNIT_INFO = "INFO";
}
