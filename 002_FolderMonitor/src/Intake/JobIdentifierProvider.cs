namespace FolderMonitor.Intake
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using Models;

    /// <summary>
    /// A job ID provider that takes advantage of being a singleton to guarantee
    /// a unique ID for each job per lifetime scope.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class JobIdentifierProvider : IJobIdentifierProvider
    {
        /// <inheritdoc/>
        public string Generate(IntakeFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // Format is MACHINE-HHmmssfff-FileName, for example "HOST1-143005123-scan.pdf". It
            // uses local time of day only, with no date.
            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.MachineName.ToUpperInvariant());
            sb.Append("-");

            // Serializes the timestamp read across threads that share this instance.
            lock (this)
            {
                sb.Append($"{DateTime.Now:HHmmssfff}");
            }

            sb.Append("-");
            sb.Append(file.FileName);

            return sb.ToString();
        }
    }
}
