namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of the FolderMonitor login response.
    /// </summary>
    public class LoginResponse
    {
        /// <summary>
        /// Gets or sets the customer number corresponding to the specified access token.
        /// </summary>
        public int CustomerNumber { get; set; }

        /// <summary>
        /// Gets or sets the account number corresponding to the specified access token.
        /// </summary>
        public int AccountNumber { get; set; }

        /// <summary>
        /// Gets or sets the display name of the user corresponding to the specified access
        /// token if applicable.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets API key associated with the specified access token, which can be used
        /// for any subsequent API calls.
        /// </summary>
        public string UserApiKey { get; set; }
    }
}
