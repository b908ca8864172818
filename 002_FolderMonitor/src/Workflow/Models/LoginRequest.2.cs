/*
 * Carries the access token sent in a Workflow authentication request.
 */
namespace FolderMonitor.Workflow.Models
{
    public class LoginRequest
    {
        public string AccessToken { get; set; }
    }
}
