namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of a login request sent by FolderMonitor.
    /// </summary>
    public class LoginRequest
    {
        /// <summary>
        /// Gets or sets the access token uniquely generated for the customer.
        /// </summary>
        public string AccessToken { get; set; }
    }
}
