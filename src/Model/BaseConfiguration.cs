/*
 * Settings read from base.yaml: whether to patch, per-app manifest URLs and executables, version.
 */
namespace Launcher.Model
{
    public class BaseConfiguration
    {
        public bool CheckAndDownloadPatch { get; set; } = true;

        public BaseLauncherConfiguration Launcher { get; set; }
        public BaseTDGameConfiguration TDGame { get; set; }

        public string Version { get; set; }
    }
}
