using System.Linq;
using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Outcome of an authentication call. ToUserSettings copies the customer, account, display
    /// name, key and account id; Success and Error are not carried into the settings.
    /// </summary>
    public class AuthenticationResult
    {
        public bool Success { get; set; }

        public int AccountNumber { get; set; }

        public int CustomerNumber { get; set; }

        public string UserDisplayName { get; set; }

        public string UserApiKey { get; set; }

        public string UserAccountId { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Constructs a user settings model object from this authentication result.
        /// </summary>
        /// <returns>
        /// A <see cref="UserSettings"/> object configured with this result data.
        /// </returns>
        public UserSettings ToUserSettings() => new UserSettings
        {
            CustomerNumber = CustomerNumber,
            AccountNumber = AccountNumber,
            DisplayName = UserDisplayName,
            ApiKey = UserApiKey,
            AccountId = UserAccountId
        };
    }
}
