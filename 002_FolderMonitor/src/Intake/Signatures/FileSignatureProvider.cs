/*
 * Produces a string signature for a file from its queue, folder, lower-cased name, length, UTC
 * last-write ticks and a SHA-256 hash. Files of up to twice SampleSize are hashed in full. Larger
 * files hash only their first and last SampleSize bytes, which keeps the cost fixed. Length and
 * write time are read again after hashing, and an IOException is thrown if either moved. This way
 * a file that changes while it is being read never yields a signature.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FolderMonitor.Intake.Signatures
{
    /// <summary>
    /// Computes cheap deterministic file signatures from metadata and sampled content without logging.
    /// </summary>
    public class FileSignatureProvider : IFileSignatureProvider
    {
        /// <summary>
        /// Sample size used at the beginning and end of large files.
        /// </summary>
        public const int SampleSize = 4096;

        private const string ValueCannotBeNullOrWhitespace = "Value cannot be null or whitespace.";

        public string Compute(
            string absoluteFilePath,
            string queueId,
            string folderId)
        {
            if (string.IsNullOrWhiteSpace(absoluteFilePath))
            {
                throw new ArgumentException(ValueCannotBeNullOrWhitespace, nameof(absoluteFilePath));
            }

            if (string.IsNullOrWhiteSpace(queueId))
            {
                throw new ArgumentException(ValueCannotBeNullOrWhitespace, nameof(queueId));
            }

            if (string.IsNullOrWhiteSpace(folderId))
            {
                throw new ArgumentException(ValueCannotBeNullOrWhitespace, nameof(folderId));
            }

            // The name is lower-cased so that names differing only in case give the same
            // signature.
            string fileName = Path.GetFileName(absoluteFilePath).ToLowerInvariant();

            // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting
            // the file while it is sampled. The recheck below catches any change this allows.
            using var stream = new FileStream(
                absoluteFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                0,
                FileOptions.None);

            long length = stream.Length;
            long lastWriteTicks = File.GetLastWriteTimeUtc(absoluteFilePath).Ticks;

            // A single 4096-byte stack buffer is reused for every read, so hashing does not
            // allocate on the heap.
            Span<byte> buffer = stackalloc byte[SampleSize];

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // The threshold is 8192 bytes. An 8192-byte file is read whole, while an 8193-byte
            // file takes two samples.
            if (length <= SampleSize * 2)
            {
                stream.Position = 0;

                int sampleBytesRead;

                // Reading loops until Read returns 0, because one call may return fewer bytes than
                // the buffer holds.
                while ((sampleBytesRead = stream.Read(buffer)) > 0)
                {
                    hash.AppendData(buffer[..sampleBytesRead]);
                }
            }
            else
            {
                AppendSample(stream, hash, buffer, 0);
                // For a 10,000-byte file the samples are bytes 0–4095 and 5904–9999. Only the
                // middle 1,808 bytes are left out of the hash.
                AppendSample(stream, hash, buffer, length - SampleSize);
            }

            long lengthAfter = stream.Length;
            long lastWriteTicksAfter = File.GetLastWriteTimeUtc(absoluteFilePath).Ticks;

            // Either value changing means the bytes hashed may mix two versions of the file, so no
            // signature is returned.
            if (lengthAfter != length || lastWriteTicksAfter != lastWriteTicks)
            {
                throw new IOException("File changed while computing signature: " + absoluteFilePath);
            }

            // The SHA-256 digest becomes 64 uppercase hex characters.
            string contentHash = Convert.ToHexString(hash.GetHashAndReset());

            // The parts are joined with "|", so two files match only when the queue, folder, name,
            // length, write time and sampled content all agree.
            return string.Join(
                "|",
                queueId,
                folderId,
                fileName,
                length,
                lastWriteTicks,
                contentHash);
        }

        /// <summary>
        /// Hashes up to SampleSize bytes starting at offset. It stops early at end of stream and
        /// hashes only the bytes actually read.
        /// </summary>
        private static void AppendSample(
            Stream stream,
            IncrementalHash hash,
            Span<byte> buffer,
            long offset)
        {
            stream.Position = offset;

            int totalBytesRead = 0;

            while (totalBytesRead < SampleSize)
            {
                // Each pass fills only the part of the buffer not yet filled, since Read may
                // return fewer bytes than requested.
                int bytesReadThisPass = stream.Read(buffer[totalBytesRead..SampleSize]);

                if (bytesReadThisPass == 0)
                {
                    break;
                }

                totalBytesRead += bytesReadThisPass;
            }

            hash.AppendData(buffer[..totalBytesRead]);
        }
    }
}
