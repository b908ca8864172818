/*
 * Holds account identity and an API key that is marked for encryption by the protected-data
 * filter.
 */
using FolderMonitor.Data.Protection;
using System.Net;

namespace FolderMonitor.Configuration.Models;

/// <summary>Representation of Folder Monitor's user data.</summary>
public class UserSettings
{
    public int AccountNumber { get; set; }

    public int CustomerNumber { get; set; }
    public string? DisplayName { get; set; }

    [ProtectedData]
    public string? ApiKey { get; set; }

    public string? AccountId { get; set; }

    /// <summary>
    /// The customer number becomes the user name, the API key the password, and the account ID the
    /// domain.
    /// </summary>
    public NetworkCredential ToCredential() => new(CustomerNumber.ToString(), ApiKey, AccountId);
}
