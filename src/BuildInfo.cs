/// <summary>
/// Version and publisher constants used by setup's dialogs, log and uninstall registry entry.
/// </summary>
static class BuildInfo
{
    /// <summary>
    /// Shown in setup titles and log lines, and stored as DisplayVersion.
    /// </summary>
    public const string Version = "1.0.0.0";
    /// <summary>
    /// Stored as the Publisher value in the uninstall registry key.
    /// </summary>
    public const string Company = "Example Garage Ltd";
}
