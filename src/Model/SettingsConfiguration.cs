/*
 * User settings saved to Settings.yaml; holds the game install directory.
 */
namespace Launcher.Model
{

    public class SettingsConfiguration
    {
        public string TDGamePath { get; set; }
    }
}
