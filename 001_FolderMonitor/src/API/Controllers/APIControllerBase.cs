/*
 * Shared base that gives derived controllers API-controller conventions and JSON responses.
 */
namespace FolderMonitor.API.Controllers
{
    #region Using Directives

    using Microsoft.AspNetCore.Mvc;

    #endregion

    [ApiController]
    [Produces("application/json")]
    public class APIControllerBase : ControllerBase
    {
    }
}
