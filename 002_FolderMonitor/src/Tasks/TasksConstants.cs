/*
 * Holds the submission retry limit, the retry-budget cache size and lifetime in minutes, and the
 * deferred-file timeout.
 */
namespace FolderMonitor.Tasks;

public static class TasksConstants
{
    public const int MaximumSubmissionRetryCount = 3;

    public const int RetryBudgetCacheSize = 1000000;
    public const int RetryBudgetCacheTTLMinutes = 75;

    public const int DeferredFilesTimeoutMinutes = 60;
}
