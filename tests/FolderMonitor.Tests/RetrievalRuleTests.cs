/*
 * Checks the naming helpers that retrieval uses for downloaded files, and how queue descriptors
 * become a folder tree. Name wraps GetFileName with a fixed job whose id part is 123, a folder
 * carrying the given pattern, one vendor lookup entry and the document type 'Invoice.type', so
 * each assertion varies only the pattern or the inputs. Only the unique-name test touches the
 * disk.
 */
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Tasks.Retrieval;
using FolderMonitor.Workflow.Models;
using Xunit;

namespace FolderMonitor.Tests;

/// <summary>The naming rules for downloaded files and the queue folder tree they land in.</summary>
public class RetrievalRuleTests
{
    /// <summary>
    /// Random ids, so a pattern token can be resolved only through the lookup dictionary, and
    /// Missing is never added to it.
    /// </summary>
    private static readonly Guid Vendor = Guid.NewGuid();
    private static readonly Guid Missing = Guid.NewGuid();

    private static string Name(string pattern, string logicalFileName = "scan.pdf", string vendor = "Acme") =>
        DownloadFileHelpers.GetFileName(
            new RetrievalFileJob("job", "p1:123", "Q", Path.GetTempPath(), null, null, []),
            logicalFileName,
            new RetrievalFolder("Q", "Queue", "Queue") { FileNamePattern = pattern },
            new Dictionary<Guid, string> { [Vendor] = vendor },
            "Invoice.type");

    [Fact]
    public void FileNamesFollowThePatternTokens()
    {
        // With no pattern, the name is the part of the id after the colon followed by the logical
        // name, and a slash in the logical name becomes an underscore.
        Assert.Equal("123_scan.pdf", Name(null));
        Assert.Equal("123_a_b.pdf", Name(null, "a/b.pdf"));
        // The tokens resolve as follows: DocId gives 123, NSDocumentType gives 'Invoice' from
        // 'Invoice.type', LogicalFileName gives the name without its extension, and the vendor id
        // gives its lookup value. An unknown brace token such as {Paid} is kept as its text.
        Assert.Equal($"123_Invoice_scan_Acme_Paid.pdf", Name($"{{DocId}}--{{NSDocumentType}}--{{LogicalFileName}}--{Vendor}--{{Paid}}"));
        // An id that is missing from the lookup becomes a single space, and literal text is kept
        // as it is.
        Assert.Equal("Acme_ _x.pdf", Name($"{Vendor}--{Missing}--x"));
        Assert.Equal("A_B.pdf", Name($"{Vendor}", vendor: "A/B"));
        // When every part comes out blank, the name falls back to the document id alone.
        Assert.Equal("123.pdf", Name($"{Missing}--{{}}"));
    }

    [Fact]
    public void UniqueNamesCountUpAndLongNamesAreTrimmedToTheLimit()
    {
        var folder = TestEnvironment.NewFolder("names");
        var first = Path.Combine(folder, "report.pdf");
        Assert.Equal(first, DownloadFileHelpers.GetUniqueFileName(first));
        File.WriteAllText(first, "");
        File.WriteAllText(Path.Combine(folder, "report (1).pdf"), "");
        // With report.pdf and report (1).pdf both taken, the counter stops at the first free
        // number, 2.
        Assert.Equal(Path.Combine(folder, "report (2).pdf"), DownloadFileHelpers.GetUniqueFileName(first));

        // The directory is 200 characters long. 200 + 1 + 64 gives 265, so the name loses 10
        // characters to reach 255, and the directory and extension are kept whole.
        var directory = "/" + new string('d', 199);
        var trimmed = DownloadFileHelpers.TrimFileName(Path.Combine(directory, new string('n', 60) + ".pdf"));
        Assert.Equal(Path.Combine(directory, new string('n', 50) + ".pdf"), trimmed);
        var shortName = Path.Combine(directory, "short.pdf");
        // A path already within the limit comes back as the same string instance.
        Assert.Same(shortName, DownloadFileHelpers.TrimFileName(shortName));
    }

    [Fact]
    public void QueueNamesBecomeSafeFolderNamesAndFoldersNestByParent()
    {
        // Spaces, hyphens and parentheses collapse into single underscores, and no trailing
        // underscore is left.
        Assert.Equal("Accounts_Payable_2", Queue.GetSafePathName("Accounts - Payable (2)"));
        // Dot segments and slashes do not survive, so a queue name cannot climb out of its parent
        // folder.
        Assert.Equal("a_b", Queue.GetSafePathName("../a/b"));

        Guid top = Guid.NewGuid(), child = Guid.NewGuid(), orphan = Guid.NewGuid();
        // Child is listed before its parent, and the orphan's parent id matches nothing. Child is
        // still nested under Top, and the orphan is left out.
        var queue = new Queue(new QueueDescriptor { Id = "Q", Name = "Queue" },
        [
            new QueueFolderDescriptor { Id = child, ParentId = top, Name = "Child" },
            new QueueFolderDescriptor { Id = top, ParentId = Guid.Empty, Name = "Top" },
            new QueueFolderDescriptor { Id = orphan, ParentId = Guid.NewGuid(), Name = "Orphan" },
        ]);

        Assert.Equal("Child", Assert.Single(Assert.Single(queue.Folders.Values).Folders.Values).Name);
        // Flattening lists a parent before its children.
        Assert.Equal(["Top", "Child"], queue.FlattenFolders().Select(f => f.Name));
    }
}
