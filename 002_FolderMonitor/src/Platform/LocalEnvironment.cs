using System.Runtime.InteropServices;

namespace FolderMonitor.Platform
{
    public class LocalEnvironment : ILocalEnvironment
    {
        /// <summary>
        /// Create an instance of local environment properties.
        /// </summary>
        /// <param name="runAsService">Set to true to use paths shared by the machine for running as a service (e.g., ProgramData). Default is false.</param>
        public LocalEnvironment(bool runAsService = false)
        {
            RunAsService = runAsService;
        }

        /// <summary>
        /// Gets the operating system platform.
        /// </summary>
        public OSPlatform Platform
        {
            get
            {
                // Checks run in order, so the first matching platform wins; any other OS throws on
                // read.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OSPlatform.Windows;

                // Check for both macOS & linux - Android reports as linux.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OSPlatform.Linux;
                // Reached only when the process is not on Linux.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OSPlatform.OSX;

                // If an OS was unknown, throw an exception.
                throw new InvalidOperationException("Unsupported operating system.");
            }
        }

        /// <summary>
        /// True to use special paths compatible with a Windows service.
        /// </summary>
        public bool RunAsService { get; }

        /// <summary>
        /// The absolute path of the application data.
        /// </summary>
        public string DataPath => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(RunAsService ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "SydeNia".Replace(" ", string.Empty), "Folder Monitor".Replace(" ", string.Empty))).FullName;

        /// <summary>
        /// The absolute path of the configuration persistence.
        /// </summary>
        public string ConfigurationPath => Directory.CreateDirectory(Path.Combine(DataPath, "config")).FullName;

        /// <summary>
        /// The absolute path of the key persistence.
        /// </summary>
        public string KeyPath => Directory.CreateDirectory(Path.Combine(DataPath, "keys")).FullName;

        /// <summary>
        /// The absolute path of the log files.
        /// </summary>
        public string LogPath => Directory.CreateDirectory(Path.Combine(DataPath, "logs")).FullName;
    }
}
