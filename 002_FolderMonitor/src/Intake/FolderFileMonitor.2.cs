/*
 * Lists the files waiting in an intake folder and in the nested subfolders configured for its
 * queue. EnumerateFiles finds the folder under the settings root and looks up its queue, then
 * EnumerateFilesForPath walks the queue's folder tree recursively, searching each directory once
 * per configured extension. Each match becomes an IntakeFile carrying the queue id, queue path,
 * subfolder id and relative path. All results are gathered into a list before returning.
 */
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake.Models;
using FolderMonitor.Workflow.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FolderMonitor.Intake
{
	public class FolderFileMonitor : IFolderFileMonitor
	{
		private readonly IRepository<MonitorSettings> settingsRepository;
		private readonly IRepository<UserQueues> queuesRepository;

		public FolderFileMonitor(IRepository<MonitorSettings> settingsRepository, IRepository<UserQueues> queuesRepository)
		{
			this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
			this.queuesRepository = queuesRepository ?? throw new ArgumentNullException(nameof(queuesRepository));
		}

		public IEnumerable<IntakeFile> EnumerateFiles(MonitoredFolder folder)
		{
			if (folder == null)
				throw new ArgumentNullException(nameof(folder));

			// Only intake folders are accepted; any other folder type throws instead of returning
			// an empty result.
			if (folder.Type != FolderType.Intake)
				throw new ArgumentException("Value must be of type Intake");

			var settings = settingsRepository.Read();
			var monitorPath = Path.Combine(settings.RootPath, folder.FolderName);

			// A missing directory or an unknown queue yields an empty sequence rather than an
			// error.
			if (!Directory.Exists(monitorPath))
				return Array.Empty<IntakeFile>();

			// Queue ids match ignoring case, and a null Queues collection counts the same as no
			// matching queue.
			var queue = queuesRepository.Read().Queues?.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.InvariantCultureIgnoreCase));
			if (queue == null)
				return Array.Empty<IntakeFile>();

			// Hidden and system files are skipped, and each call searches only one directory level
			// because the tree is walked by hand. Access errors are not ignored, so they reach the
			// caller.
			var options = new EnumerationOptions
			{
				AttributesToSkip = FileAttributes.System | FileAttributes.Hidden,
				BufferSize = 16384,
				IgnoreInaccessible = false,
				MatchCasing = MatchCasing.CaseInsensitive,
				MatchType = MatchType.Simple,
				RecurseSubdirectories = false,
				ReturnSpecialDirectories = false
			};

			// The root call passes an empty folder id and an empty relative path.
			return EnumerateFilesForPath(folder.QueueId, monitorPath, string.Empty, string.Empty, settings.FileExtensions, options, queue.Folders.Values);
		}

		private IEnumerable<IntakeFile> EnumerateFilesForPath(string queueId, string queuePath, string folderId, string relativeFolderPath, IEnumerable<string> fileExtensions, 
			EnumerationOptions options, IEnumerable<QueueFolder> children)
		{
			var ret = new List<IntakeFile>();

			// Empty is turned into null so the root's IntakeFiles carry a null relative path and
			// the queue path is used unchanged.
			relativeFolderPath = string.IsNullOrEmpty(relativeFolderPath) ? null : relativeFolderPath;
			var combinedPath = relativeFolderPath != null ? Path.Combine(queuePath, relativeFolderPath) : queuePath;

			if (!Directory.Exists(combinedPath))
				return ret;

			// The expanded array is handed down to the children. AddAlternateExtensions checks for
			// an entry before adding it, so running it again at each level adds no duplicates.
			var extensionsToSearch = (fileExtensions as string[]) ?? fileExtensions?.ToArray() ?? Array.Empty<string>();

			extensionsToSearch = AddAlternateExtensions(extensionsToSearch);

			foreach (var extension in extensionsToSearch)
			{
				// Extensions work with or without a leading dot: both "tif" and ".tif" give the
				// pattern "*.tif".
				var ext = extension.StartsWith(".") ? extension : "." + extension;

				var files = Directory.EnumerateFiles(combinedPath, "*" + ext, options);
				ret.AddRange(files.Select(file => new IntakeFile(Path.GetFileName(file), queueId, queuePath, folderId, relativeFolderPath)));
			}

			if (children == null)
				return ret;

			foreach (var folder in children)
			{
				// Relative paths build up level by level: child "B" of "A" is searched at
				// queuePath/A/B and tagged with B's own id, formatted with "N".
				ret.AddRange(EnumerateFilesForPath(queueId, queuePath, folder.Id.ToString("N"), relativeFolderPath != null ? Path.Combine(relativeFolderPath, folder.FolderName) : folder.FolderName, extensionsToSearch, options, folder.Folders.Values));
			}

			return ret;
		}

		/// <summary>
		/// Adds "tiff" when "tif" is listed and "jpeg" when "jpg" is, ignoring case, because a
		/// simple match on "*.tif" does not find ".tiff" files. Whole entries are compared, so
		/// "tif" adds "tiff" but ".tif" does not.
		/// </summary>
		private string[] AddAlternateExtensions(string[] searchExtensions)
		{
			var ret = searchExtensions.ToList();

			if (ret.Any(e => e.Equals("tif", StringComparison.InvariantCultureIgnoreCase)) && !ret.Any(e => e.Equals("tiff", StringComparison.InvariantCultureIgnoreCase)))
				ret.Add("tiff");

			if (ret.Any(e => e.Equals("jpg", StringComparison.InvariantCultureIgnoreCase)) && !ret.Any(e => e.Equals("jpeg", StringComparison.InvariantCultureIgnoreCase)))
				ret.Add("jpeg");

			return ret.ToArray();
		}
	}
}
