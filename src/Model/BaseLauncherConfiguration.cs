/*
 * The launcher's manifest base URL and the executable started on restart.
 */
namespace Launcher.Model
{
    public class BaseLauncherConfiguration
    {
        public string ManifestBaseUrl { get; set; }

        public string ExecutableName { get; set; }
    }
}
