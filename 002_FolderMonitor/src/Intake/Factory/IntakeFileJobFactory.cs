/*
 * Builds IntakeFileJob models from detected files, each with a job identifier from the injected
 * provider. CreateForProcessing always asks the provider for a fresh identifier and marks the job
 * Pending with no source archiving. CreateForError marks the job Error with a required reason and
 * flags the source file for archiving. It reuses a caller-supplied identifier when one is given,
 * so an error can be tied to a job that already exists.
 */
using FolderMonitor.Intake.Models;
using System;

namespace FolderMonitor.Intake.Factory
{
    /// <summary>
    /// Creates intake job models that distinguish new pending files from error records.
    /// </summary>
    public class IntakeFileJobFactory : IIntakeFileJobFactory
    {
        private readonly IJobIdentifierProvider _identifierProvider;

        public IntakeFileJobFactory(IJobIdentifierProvider identifierProvider)
        {
            _identifierProvider = identifierProvider ?? throw new ArgumentNullException(nameof(identifierProvider));
        }

        public IntakeFileJob CreateForProcessing(IntakeFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // A new identifier is generated on every call, so processing the same file twice gives
            // two different job ids.
            string jobId = _identifierProvider.Generate(file);

            return new IntakeFileJob(file, jobId)
            {
                Disposition = IntakeDisposition.Pending,
                ArchiveSourceFileOnError = false
            };
        }

        public IntakeFileJob CreateForError(
            IntakeFile file,
            string reason,
            string jobIdentifier)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            // A blank reason throws, so every error job carries a readable explanation.
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new ArgumentNullException(nameof(reason));
            }

            // A blank identifier falls back to a newly generated one, so the job always has a
            // non-blank JobId, which the IntakeFileJob constructor requires.
            string jobId = string.IsNullOrWhiteSpace(jobIdentifier)
                ? _identifierProvider.Generate(file)
                : jobIdentifier;

            return new IntakeFileJob(file, jobId)
            {
                Disposition = IntakeDisposition.Error,
                DispositionReason = reason,
                ArchiveSourceFileOnError = true
            };
        }
    }
}
