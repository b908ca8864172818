using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>Captures the result of a Workflow authentication/login call.</summary>
    public class AuthenticationResult
    {
        /// <summary>Indicates if the authentication was successful.</summary>
        public bool Success { get; set; } = false;
        /// <summary>The value for the account number for the authenticated user.</summary>
        public int AccountNumber { get; set; } = 0;
        /// <summary>The value for the customer number for the authenticated user.</summary>
        public int CustomerNumber { get; set; } = 0;
        /// <summary>The display name for the authenticated user.</summary>
        public string UserDisplayName { get; set; } = null;
        /// <summary>The user API key to use for subsequent call from the user.</summary>
        /// <remarks>The authenticated user identity can make additional API
        /// calls on its own with this value.</remarks>
        public string UserApiKey { get; set; } = null;
        /// <summary>Captures and error information that occurred during the authentication
        /// call.</summary>
        public string Error { get; set; } = null;
        /// <summary>Captures the user account id for the logged in user.</summary>
        public string UserAccountId { get; set; } = null;

        /// <summary>Converts the <see cref="AuthenticationResult"/> values to a
        /// <see cref="UserSettings"/> object.</summary>
        public UserSettings ToUserSettings() => new UserSettings()
        {
            CustomerNumber = this.CustomerNumber,
            AccountNumber = this.AccountNumber,
            DisplayName = this.UserDisplayName,
            ApiKey = this.UserApiKey,
            AccountId = this.UserAccountId
        };
    }
}
