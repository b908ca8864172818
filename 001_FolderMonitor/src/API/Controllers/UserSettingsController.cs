/*
 * Handles the stored user account: returning it, signing in through the workflow client and saving
 * the result, wiping stored state, and reporting the workflow API base address. Sign-in overwrites
 * the stored user settings only when authentication succeeds. Reset deletes the stored user, queue
 * and monitor settings together.
 */
using System;
using System.Threading.Tasks;
using FolderMonitor.API.Models;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Workflow;
using FolderMonitor.Workflow.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using User = FolderMonitor.API.Models.User;

namespace FolderMonitor.API.Controllers
{
    [Route("api/settings/user")]
    public class UserSettingsController : APIControllerBase
    {
        /// <summary>
        /// Holds the signed-in user's settings. A successful sign-in overwrites them and a reset
        /// deletes them.
        /// </summary>
        readonly IRepository<UserSettings> userRepository;
        readonly IWorkflowClient workflowClient;
        private readonly IRepository<UserQueues> queuesRepository;
        private readonly IRepository<MonitorSettings> settingsRepository;
        private readonly WorkflowSettings workflowSettings;

        public UserSettingsController(IRepository<UserSettings> userRepository, IWorkflowClient workflowClient, IRepository<UserQueues> queuesRepository, IRepository<MonitorSettings> settingsRepository, WorkflowSettings workflowSettings)
        {
            this.userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            this.workflowClient = workflowClient ?? throw new ArgumentNullException(nameof(workflowClient));
            this.queuesRepository = queuesRepository ?? throw new ArgumentNullException(nameof(queuesRepository));
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            this.workflowSettings = workflowSettings ?? throw new ArgumentNullException(nameof(workflowSettings));
        }

        [HttpGet]
        [ProducesResponseType(typeof(User), StatusCodes.Status200OK)]
        public ActionResult<User> GetUserDetails()
        {
            // No login check is made here. The response is built from whatever the repository
            // currently holds.
            var userSettings = this.userRepository.Read();
            return new User(userSettings);
        }

        [HttpPost("authenticate")]
        [ProducesResponseType(typeof(User), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        public async Task<ActionResult<User>> AuthenticateUser([FromBody][BindRequired]LoginRequest loginRequest)
        {
            // A failed result returns 401 before anything is written, so the previously stored
            // user is kept.
            AuthenticationResult result = await workflowClient.Authenticate(loginRequest);

            if (!result.Success)
            {
                return Unauthorized();
            }
            var userSettings = result.ToUserSettings();
            this.userRepository.Write(userSettings);
                
            return new User(userSettings);
        }

        [HttpDelete("reset")]
        public IActionResult ResetSettings()
        {
            // All three stores are cleared in one call, so a later sign-in starts with no queues
            // and no folder mappings.
            this.userRepository.Delete();
            this.queuesRepository.Delete();
            this.settingsRepository.Delete();
            return Ok();
        }

        [HttpGet("apiEndpoint")]
        public IActionResult GetApiEndpoint()
        {
            return Ok(new { value = new Uri(this.workflowSettings.Address, "api\\").AbsoluteUri });
        }
    }
}
