/*
 * Registry value names read through UpiHelper, and the installer file names appended to the
 * InstallPath value.
 */
namespace BRARENEX.Service.AutoUpdate.Helper
{
    public static class Constants
    {
        public const string BuildNo = "BuildNo";
        public const string InstallPath = "InstallPath";
        public const string InstallType = "InstallType";
        public const string Update = "AutoUpdate";
        public const string PrimaryInstallerFile = "HC_x64.msi";
        public const string AgentInstallerFile = "HCAgent_x64.msi";
    }
}
