/*
 * Creates a task executor, optionally with an execution interval.
 */
using System;

namespace FolderMonitor.Tasks;

public interface ITaskExecutorFactory
{
    ITaskExecutor Create(
        TimeSpan? executionInterval = null);
}
