namespace FolderMonitor.Services;

/// <summary>Constants for TenantConfig.Service and its use of the TaskManager.</summary>
public static class ServicesConstants
{
    /// <summary>Constants for TenantConfig.Service.Administration worker service.</summary>
    public static class Administration
    {
        public const string Name = "NSFolderMonAdmin";
        public const string DisplayName = "DORVIFEN Folder Monitor Administration";

        /// <summary>
        /// Both worker log names end in "-.txt", so DefaultLogFileNameSearchPattern "*.txt" also
        /// matches them.
        /// </summary>
        public const string LogFileName = "admin-.txt";
    }

    /// <summary>Constants for TenantConfig.Service.Processing worker service.</summary>
    public static class Processing
    {
        /// <summary>
        /// Name and DisplayName must differ from Administration's so both services can be installed
        /// together.
        /// </summary>
        public const string Name = "NSFolderMonProcess";
        public const string DisplayName = "DORVIFEN Folder Monitor Processing";

        public const string LogFileName = "process-.txt";
    }
}
