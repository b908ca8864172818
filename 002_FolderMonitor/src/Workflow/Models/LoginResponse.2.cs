/*
 * Holds the customer number, account number, display name and user API key returned by a login.
 */
namespace FolderMonitor.Workflow.Models
{
    public class LoginResponse
    {
        public int CustomerNumber { get; set; }
        public int AccountNumber { get; set; }
        public string DisplayName { get; set; }
        public string UserApiKey { get; set; }
    }
}
