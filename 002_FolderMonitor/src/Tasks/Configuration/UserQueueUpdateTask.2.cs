/*
 * Refreshes the stored list of the user's queues and their folders from the workflow service, then
 * brings the monitor settings into line with that list. It reads the user settings and sets the
 * workflow client's credential from them. It then fetches every queue and the folders of each
 * queue, and writes the result as a UserQueues record. When monitoring is enabled and configured,
 * it tells the folder state manager whether each intake and retrieval folder's queue still exists.
 * It also removes field ids that the queue no longer has from retrieval file name patterns.
 * Monitor settings are written back in finally, on success or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;

using FolderMonitor.Intake;
using FolderMonitor.Intake.Models;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Workflow;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Tasks.Configuration
{
	/// <summary>
	/// Defines the <see cref="UserQueueUpdateTask" />
	/// </summary>
	public class UserQueueUpdateTask : TaskActionWithLog, IUserQueueUpdateTask
	{
		/// <summary>
		/// Defines the workflowClient
		/// </summary>
		private readonly IWorkflowClient workflowClient;

		/// <summary>
		/// Defines the userSettingsRepository
		/// </summary>
		private readonly IRepository<UserSettings> userSettingsRepository;

		/// <summary>
		/// Defines the userQueuesRepository
		/// </summary>
		private readonly IRepository<UserQueues> userQueuesRepository;

		/// <summary>
		/// Defines the monitorRepository
		/// </summary>
		private readonly IRepository<MonitorSettings> monitorRepository;

		/// <summary>
		/// Defines the folderStateManager
		/// </summary>
		private readonly IFolderStateManager folderStateManager;

		/// <summary>
		/// Initializes a new instance of the <see cref="UserQueueUpdateTask"/> class.
		/// </summary>
		/// <param name="workflowClient">The workflowClient<see cref="IWorkflowClient"/></param>
		/// <param name="userSettingsRepository">The userSettingsRepository<see cref="IRepository{UserSettings}"/></param>
		/// <param name="userQueuesRepository">The userQueuesRepository<see cref="IRepository{UserQueues}"/></param>
		/// <param name="monitorRepository">The monitorRepository<see cref="IRepository{MonitorSettings}"/></param>
		/// <param name="folderStateManager">The folderStateManager<see cref="IFolderStateManager"/></param>
		/// <param name="systemLog">The systemLog<see cref="ILogger"/></param>
		public UserQueueUpdateTask(IWorkflowClient workflowClient, IRepository<UserSettings> userSettingsRepository, IRepository<UserQueues> userQueuesRepository,
			IRepository<MonitorSettings> monitorRepository, IFolderStateManager folderStateManager, ILogger systemLog) : base(systemLog)
		{
			this.workflowClient = workflowClient ?? throw new ArgumentNullException(nameof(workflowClient));
			this.userSettingsRepository = userSettingsRepository ?? throw new ArgumentNullException(nameof(userSettingsRepository));
			this.userQueuesRepository = userQueuesRepository ?? throw new ArgumentNullException(nameof(userQueuesRepository));
			this.monitorRepository = monitorRepository ?? throw new ArgumentNullException(nameof(monitorRepository));
			this.folderStateManager = folderStateManager ?? throw new ArgumentNullException(nameof(folderStateManager));
		}

		/// <summary>
		/// Execute queue update task
		/// </summary>
		/// <param name="cancellationToken">The cancellation token</param>
		/// <returns>A <see cref="Task"/> representing the asynchronous operation</returns>
		public override async Task Execute(CancellationToken cancellationToken)
		{
			// Cancellation is checked only here; once the refresh starts, it runs to the end.
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			var user = userSettingsRepository.Read() as UserSettings;

			// The credential must be set before any workflow call below, since every call uses it.
			workflowClient.Credential = user.ToCredential();

			var userQueues = new UserQueues { AccountNumber = user.AccountNumber, Queues = new List<Queue>() };
			MonitorSettings monitorSettings = null;

			try
			{
				monitorSettings = monitorRepository.Read(new MonitorSettings()) as MonitorSettings;

				var queues = (await workflowClient.GetQueues())
					.Select(x => new Queue(x))
					.ToArray();

				foreach (var queue in queues)
				{
					var folders = await workflowClient.GetFoldersForQueue(queue.Id);

					// Folders with an empty Guid id are dropped before the queue is stored.
					folders = folders.Where(f => f.Id != Guid.Empty).ToArray();
					userQueues.Queues.Add(new Queue(queue, folders));
				}

				// The queue list is saved before any folder state is touched, so it persists even
				// if a later step throws.
				userQueuesRepository.Write(userQueues);

				if (monitorSettings.EnabledAndConfigured)
				{
					var folders = monitorSettings.IntakeFolders;

					foreach (var folder in folders)
					{
						// Queue ids match case-insensitively; a null result means the user no
						// longer has that queue, so Update gets false and a null folder list.
						var queue = userQueues.Queues.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.OrdinalIgnoreCase));

						await folderStateManager.Update(folder, queue != null, queue?.Folders?.Values?.ToArray());
					}
				}

				if (monitorSettings.EnabledAndConfigured)
				{
					var folders = monitorSettings.RetrievalFolders;

					foreach (var folder in folders)
					{
						var queue = userQueues.Queues.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.OrdinalIgnoreCase));

						// Retrieval folder state is updated only when retrieval is also enabled,
						// but the pattern trimming below runs either way.
						if (monitorSettings.RetrievalEnabledAndConfigured)
						{
							await folderStateManager.Update(folder, queue != null, queue?.Folders?.Values?.ToArray());
						}

						if (queue != null && !string.IsNullOrWhiteSpace(folder.FileNamePattern))
						{
							var tagList = folder.FileNamePattern.Split("--").ToList();

							// Tokens that are not Guids are always kept; with Fields null every
							// Guid token is removed. Example: "Name--<guid>--Date", with no field
							// matching the Guid, splits into three tokens, loses the middle one
							// and joins back to "Name--Date".
							tagList.RemoveAll(x => Guid.TryParse(x, out var fieldId) && !(queue.Fields?.Any(y => y.Id == fieldId) ?? false));

							folder.FileNamePattern = string.Join("--", tagList);
						}
					}

					// Any earlier banner is cleared only after a refresh that reaches this point.
					monitorSettings.Banner = null;
				}
			}
			catch (Exception ex)
			{
				if (monitorSettings != null)
				{
					// On a 403 or 401 response, matched by exception message text, monitoring is
					// disabled and the banner is set; other errors leave settings unchanged apart
					// from logging.
					if (ex.Message == "Response status code does not indicate success: 403 (Forbidden)." || ex.Message == "Response status code does not indicate success: 401 (Unauthorized).")
					{
						monitorSettings.Enabled = false;
						monitorSettings.Banner = "You are not authorized";
					}
				}
				SystemLog.Error(ex, "Update queues failed");
			}
			finally
			{
				try
				{
					// Writes the settings in every outcome, so a disable flag or banner set in
					// catch is persisted.
					monitorRepository.Write( monitorSettings );
					if (!monitorSettings.Enabled)
					{
						SystemLog.Debug("Disabling Folder Monitor due to Authorization Failure");
					}
				}
				catch (Exception)
				{
					// Failures while saving are logged but not rethrown.
					SystemLog.Fatal("An error occurred in User Queue update task");
				}
			}
		}
	}
}
