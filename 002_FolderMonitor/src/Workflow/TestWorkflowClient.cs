/*
 * Serves fixed in-memory data in place of the workflow service. Four file types and three queues
 * are built once into static fields. Authentication, queue and folder lookups and intake
 * submission answer from that data without any network calls. Each queue has one root folder with
 * a randomly generated subtree. The retrieval and retention calls throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    public class TestWorkflowClient : WorkflowClientBase
    {
        /// <summary>
        /// JPEG and TIFF also list their alternate extensions, which matches the extensions
        /// accepted by GetContentType in the HTTP client.
        /// </summary>
        public static FileType[] CreateSampleFileTypes()
        {
            return new[]
            {
                new FileType
                {
                    Name = "JPEG",
                    Extension = ".jpg",
                    AlternateExtensions = new[] {".jpeg"}
                },
                new FileType
                {
                    Name = "TIFF",
                    Extension = ".tif",
                    AlternateExtensions = new[] {".tiff"}
                },
                new FileType()
                {
                    Name = "PNG",
                    Extension = ".png"
                },
                new FileType()
                {
                    Name = "PDF",
                    Extension = ".pdf"
                }
            };
        }

        /// <summary>
        /// These fixed ids are what SubmitToIntake and GetFoldersForQueue match against, ignoring
        /// case.
        /// </summary>
        public static Queue[] CreateSampleQueues()
        {
            return new[]
            { 
                CreateQueue("Intake", "435DE416F24948A584A5234D27131295"),
                CreateQueue("Referrals", "E618C82DD03E4183A965D9564AD13026"),
                CreateQueue("Authorizations", "690071D3E209477282306B5AA1A95B99")
            };
        }

        private static Queue CreateQueue(string name, string id)
        {
            return new Queue(new QueueDescriptor { Id = id, Name = name }, CreateQueueFolders());
        }

        /// <summary>
        /// Every queue gets exactly one root folder, named Alpha.
        /// </summary>
        private static IEnumerable<QueueFolder> CreateQueueFolders()
        {
            yield return CreateQueueFolder("Alpha");
        }

        /// <summary>
        /// Each call creates a new Guid, so folder ids differ between queues and between runs. A
        /// root folder gets Guid.Empty as its parent id.
        /// </summary>
        private static QueueFolder CreateQueueFolder(string name, Guid? parentId=null, int depth=0)
        {
            var id = Guid.NewGuid();
            var descriptor = new QueueFolderDescriptor
            {
                Id = id,
                Name = name,
                ParentId = parentId ?? Guid.Empty
            };
            return new QueueFolder(descriptor, CreateChildFolders(id, depth+1));
        }

        /// <summary>
        /// Limits the tree to three levels. Alpha is at depth 0, its children are built at depth 1
        /// and theirs at depth 2; at depth 3 no children are made. Random.Next(0, 11) gives 0 to 10
        /// children per folder, so a queue holds at most 1 + 10 + 100 = 111 folders. Folder names
        /// are numbers from 10000 to 19999. Because this is an iterator, it runs only when the
        /// sequence is enumerated.
        /// </summary>
        private static IEnumerable<QueueFolder> CreateChildFolders(Guid parentId, int depth)
        {
            if (depth == 3)
                yield break;

            var count = Random.Next(0, 11);
            for (var i = 0; i < count; i++)
            {
                var name = Random.Next(10000, 20000).ToString();
                yield return CreateQueueFolder(name, parentId, depth);
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so Random is assigned before queues is built.
        /// It must stay above queues.
        /// </summary>
        private static readonly Random Random = new Random();
        private static readonly FileType[] fileTypes = CreateSampleFileTypes();
        private static readonly Queue[] queues = CreateSampleQueues();
        public override Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            // A blank or whitespace token fails with no Error text. Any other token succeeds with
            // fixed account and customer numbers, a fresh random API key and no UserAccountId.
            if (string.IsNullOrWhiteSpace(loginRequest.AccessToken))
            {
                return Task.FromResult(new AuthenticationResult
                {
                    Success = false
                });
            }

            return Task.FromResult(new AuthenticationResult
            {
                AccountNumber = 10000,
                CustomerNumber = 10001,
                UserDisplayName = "Test User",
                UserApiKey = Guid.NewGuid().ToString("N"),
                Success = true
            });
        }

        public override Task<FileType[]> GetIntakeFileTypes()
        {
            return Task.FromResult(fileTypes);
        }

        public override Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string? folderId = null)
        {
            if (queues.SingleOrDefault(q => string.Equals(queueId, q.Id, StringComparison.OrdinalIgnoreCase)) == null)
                throw new ArgumentException($"The requested queue with id {queueId} does not exist.");

            // Returns a new random document id and echoes back the requested queue and folder.
            return Task.FromResult(new DocumentDescriptor(Guid.NewGuid().ToString("N"), queueId, folderId, null));
        }

        public override Task<QueueDescriptor[]> GetQueues()
        {
            // Cast needs each Queue to be a QueueDescriptor at runtime; otherwise it throws
            // InvalidCastException while the array is built.
            return Task.FromResult(queues.Cast<QueueDescriptor>().ToArray());
        }

        public override Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId)
        {
            var queue = queues.SingleOrDefault(q => string.Equals(queueId, q.Id, StringComparison.OrdinalIgnoreCase));
            if (queue == null)
                throw new ArgumentException($"The requested queue with id {queueId} does not exist.");

            return Task.FromResult(queue.FlattenFolders().ToArray());
        }

        public override Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string? queueId)
        {
            throw new NotSupportedException();
        }

        public override Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails)
        {
            throw new NotSupportedException();
        }

        public override Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey)
        {
            throw new NotSupportedException();
        }

        public override Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, UserSettings userSettings)
        {
            throw new NotSupportedException();
        }
    }
}
