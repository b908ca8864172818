/*
 * Holds the media type string for JSON content.
 */
using System. Linq;
using System. Text;
using System. Threading. Tasks;

namespace FolderMonitor.Web;

public static class WebConstants
{
    public const string JsonMediaType = "application/json";
}
