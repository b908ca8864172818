/*
 * Simulates the workflow service with static sample data and no network calls. The fixed file
 * types and three queues are created once, on first use of the class, and each queue gets one root
 * folder whose subtree is generated at random. Authentication succeeds for any non-blank token.
 * Queue lookups throw ArgumentException for unknown ids, and the retrieval and retention calls
 * throw NotSupportedException.
 */
using System.Net.Http;
using FolderMonitor.Extensions;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    /// <summary>
    ///     Simulates interactions with Nextstep.
    /// </summary>
    public class TestWorkflowClient : WorkflowClientBase
    {
        /// <summary>
        /// Shared generator used for child counts and numeric folder names.
        /// </summary>
        private static readonly Random Random = new Random();
        private static readonly FileType[] fileTypes = CreateSampleFileTypes();
        /// <summary>
        /// Declared after Random; static initializers run in textual order, so folder generation
        /// never sees a null generator.
        /// </summary>
        private static readonly Queue[] queues = CreateSampleQueues();

        /// <summary>
        ///     Creates sample allowed by Nextstep <see cref="FileType" /> objects.
        /// </summary>
        public static FileType[] CreateSampleFileTypes()
        {
            return new[]
            {
                new FileType { Name = "JPEG", Extension = ".jpg", AlternateExtensions = new[] { ".jpeg" } },
                new FileType { Name = "TIFF", Extension = ".tif", AlternateExtensions = new[] { ".tiff" } },
                new FileType { Name = "PNG", Extension = ".png" },
                new FileType { Name = "PDF", Extension = ".pdf" }
            };
        }

        /// <summary>
        ///     Creates sample <see cref="Queue" /> objects.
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
        /// Lazy iterator yielding a single root folder, "Alpha"; its subtree is built only when
        /// this sequence is enumerated.
        /// </summary>
        private static IEnumerable<QueueFolder> CreateQueueFolders()
        {
            yield return CreateQueueFolder("Alpha");
        }

        /// <summary>
        /// Each folder gets a fresh Guid. A root folder has Guid.Empty as ParentId, and its
        /// children are created one depth further down.
        /// </summary>
        private static QueueFolder CreateQueueFolder(string name, Guid? parentId = null, int depth = 0)
        {
            var id = Guid.NewGuid();
            var descriptor = new QueueFolderDescriptor { Id = id, Name = name, ParentId = parentId ?? Guid.Empty };
            var children = CreateChildFolders(id, depth + 1);
            return new QueueFolder(descriptor, children);
        }

        /// <summary>
        /// Yields 0 to 10 children, because the upper bound of Next is exclusive, each named by a
        /// number from 10000 to 19999, so siblings can share a name. The root is at depth 0, its
        /// children at 1 and grandchildren at 2, and the call for depth 3 yields nothing, so a tree
        /// has at most three levels.
        /// </summary>
        private static IEnumerable<QueueFolder> CreateChildFolders(Guid parentId, int depth)
        {
            // Restrict to only 3 levels deep...
            if (depth == 3)
            {
                yield break;
            }

            var count = Random.Next(0, 11);

            for (var i = 0; i < count; i++)
            {
                var id = Random.Next(10000, 20000).ToString();
                yield return CreateQueueFolder(id, parentId, depth);
            }
        }

        public override Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            // A blank token fails with no error text. Any other token succeeds with fixed account
            // numbers and a new random API key, and UserAccountId is left unset.
            if (string.IsNullOrWhiteSpace(loginRequest.AccessToken))
            {
                return Task.FromResult(new AuthenticationResult { Success = false });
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

        public override Task<FileType[]> GetIntakeFileTypes() => Task.FromResult(fileTypes);

        public override Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string folderId = null)
        {
            // Check whether the specified queue actually exists and throw if not...
            // This is for testing how the caller responds to bad queue id's.
            if (queues.SingleOrDefault(q => string.Equals(queueId, q.Id, StringComparison.OrdinalIgnoreCase)) == null)
            {
                throw new ArgumentException("The requested queue with id " + queueId + " does not exist.");
            }

            // Returns a new random document id that echoes the given queue and folder ids.
            return Task.FromResult(new DocumentDescriptor(Guid.NewGuid().ToString("N"), queueId, folderId, null));
        }

        public override Task<QueueDescriptor[]> GetQueues()
        {
            return Task.FromResult(queues.Cast<QueueDescriptor>().ToArray());
        }

        public override Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId)
        {
            // Ids compare case-insensitively, so a lowercase form of a sample queue id also
            // matches.
            var queue = queues.SingleOrDefault(q => string.Equals(queueId, q.Id, StringComparison.OrdinalIgnoreCase));
            if (queue == null)
            {
                throw new ArgumentException("The requested queue with id " + queueId + " does not exist.");
            }
            return Task.FromResult(queue.FlattenFolders().ToArray());
        }
        public override Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId)
        {
            throw new NotSupportedException();
        }

        public override Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails, bool isReferralDownload = false)
        {
            throw new NotSupportedException();
        }

        public override Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey)
        {
            throw new NotSupportedException();
        }

        public override Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, Configuration.Models.UserSettings userSettings)
        {
            throw new NotSupportedException();
        }
    }
}
