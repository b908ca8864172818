/*
 * Refreshes the user's queues and their folders from the workflow service, saves them, and brings
 * the monitor settings in line. It signs the client in from stored user settings, then fetches
 * each queue's folders one queue at a time. If the service answers 401 or 403, the monitor is
 * disabled with a banner. Any other failure ends the run after logging. On success, folder states
 * are updated for enabled intake and retrieval folders, and retrieval file name patterns lose
 * field ids the queue no longer has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Workflow;
using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;
using Serilog;

namespace FolderMonitor.Tasks.Configuration
{
    public class UserQueueUpdateTask : TaskActionWithLog, IUserQueueUpdateTask
    {
        private readonly IWorkflowClient workflowClient;
        private readonly IRepository<UserSettings> userSettingsRepository;
        private readonly IRepository<UserQueues> userQueuesRepository;
        private readonly IRepository<MonitorSettings> monitorRepository;
        private readonly IFolderStateManager folderStateManager;

        public UserQueueUpdateTask(
            IWorkflowClient workflowClient,
            IRepository<UserSettings> userSettingsRepository,
            IRepository<UserQueues> userQueuesRepository,
            IRepository<MonitorSettings> monitorRepository,
            IFolderStateManager folderStateManager,
            ILogger systemLog) : base(systemLog)
        {
            this.workflowClient = workflowClient ?? throw new ArgumentNullException(nameof(workflowClient));
            this.userSettingsRepository = userSettingsRepository ?? throw new ArgumentNullException(nameof(userSettingsRepository));
            this.userQueuesRepository = userQueuesRepository ?? throw new ArgumentNullException(nameof(userQueuesRepository));
            this.monitorRepository = monitorRepository ?? throw new ArgumentNullException(nameof(monitorRepository));
            this.folderStateManager = folderStateManager ?? throw new ArgumentNullException(nameof(folderStateManager));
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            
            var sessionInfo = userSettingsRepository.Read();
            // The credential is set on the client before any request, and every call below uses
            // it.
            workflowClient.Credential = sessionInfo.ToCredential();

            var queueInfo = new UserQueues
            {
                AccountNumber = sessionInfo.AccountNumber,
                Queues = new List<Queue>()
            };

            // Stays null for errors other than 401/403. Such an error ends the run after logging,
            // so folder states are not updated from a partial or empty queue list.
            Exception authFailure = null;
            
            try
            {
                var queues = (await workflowClient.GetQueues())
                    .Select(x => new Queue(x))
                    .ToArray();
        
                foreach (var queue in queues)
                {
                    var folders = await workflowClient.GetFoldersForQueue(queue.Id);
                    // Folders whose id is an empty Guid are dropped before the queue is stored.
                    folders = folders.Where(f => f.Id != Guid.Empty).ToArray();
                    queueInfo.Queues.Add(new Queue(queue, folders));
                }

                userQueuesRepository.Write(queueInfo);
            }
            catch (Exception exception)
            {
                // Authorization failures are recognised only by the exact message text for status
                // 401 or 403, so any other wording is handled as a general failure.
                if (exception.Message == "Response status code does not indicate success: 403 (Forbidden)." ||
                    exception.Message == "Response status code does not indicate success: 401 (Unauthorized).")
                {
                    authFailure = exception;
                }
                SystemLog.Error(exception, "Update queues failed");
                if (authFailure == null)
                    return;
            }

            try
            {
                await ApplyMonitorSettingsUpdate(queueInfo, authFailure);
            }
            catch (Exception)
            {
                // The exception itself is not passed to this log entry, only the message.
                SystemLog.Fatal("An error occurred in User Queue update task");
            }
        }

        private async Task ApplyMonitorSettingsUpdate(UserQueues result, Exception authFailure)
        {
            var settings = monitorRepository.Read(new());
            
            // After an authorization failure, folder states are left as they are and only the
            // settings are changed below.
            if (authFailure == null)
            {
                if (settings.EnabledAndConfigured)
                {
                    foreach (var folder in settings.IntakeFolders)
                    {
                        var queue = result.Queues.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.OrdinalIgnoreCase));

                        // A folder whose queue is no longer listed is passed false and null
                        // folders. Queue ids are compared without regard to case.
                        await folderStateManager.Update(folder, queue != null, queue?.Folders?.Values?.ToArray());
                    }
                }

                if (settings.RetrievalEnabledAndConfigured)
                {
                    foreach (var folder in settings.RetrievalFolders)
                    {
                        var queue = result.Queues.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.OrdinalIgnoreCase));

                        await folderStateManager.Update(folder, queue != null, queue?.Folders?.Values?.ToArray());
                    }
                }
            }

            monitorRepository.Modify(current =>
                {
                    // Stored settings that read as null are replaced with new defaults before they
                    // are changed.
                    current ??= new();

                    if (authFailure != null)
                    {
                        current.Enabled = false;
                        current.Banner = "You are not authorized";
                    }
                    else
                    {
                        foreach (var folder in current.RetrievalFolders)
                        {
                            var queue = result.Queues.FirstOrDefault(q =>
                                string.Equals(q.Id, folder.QueueId, StringComparison.OrdinalIgnoreCase));

                            if (queue != null)
                            {
                                // Only retrieval folders whose queue was found and that have a
                                // pattern are changed. The rest keep their pattern.
                                if (!string.IsNullOrWhiteSpace(folder.FileNamePattern))
                                {
                                    var nameParts = folder.FileNamePattern.Split("--").ToList();

                                    nameParts.RemoveAll(x =>
                                    {
                                        // Only parts that parse as a Guid can be removed. A Guid
                                        // part is dropped when the queue has no field with that
                                        // id, and all of them are dropped when Fields is null. For
                                        // "Name--G1--G2", where only G1 is a field, the result is
                                        // "Name--G1".
                                        if (Guid.TryParse(x, out var fieldId))
                                        {
                                            return !(queue.Fields?.Any(y => y.Id == fieldId) ?? false);
                                        }
                                        return false;
                                    });

                                    folder.FileNamePattern = String.Join("--", nameParts);
                                }
                            }
                        }

                        // A successful refresh clears any banner that an earlier authorization
                        // failure left behind.
                        current.Banner = null;
                    }

                    return current;
                }, 
                new());

            if (authFailure != null)
            {
                SystemLog.Debug("Disabling Folder Monitor due to Authorization Failure");
            }
        }
        
    }
}
