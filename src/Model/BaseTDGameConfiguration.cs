/*
 * Game manifest base URL and executable name, used to close and start it.
 */
namespace Launcher.Model
{
    public class BaseTDGameConfiguration
    {
        public string ManifestBaseUrl { get; set; }

        public string ExecutableName { get; set; }
    }

}
