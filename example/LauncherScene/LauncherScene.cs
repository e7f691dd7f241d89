using UnityEngine;

// The launcher's scene: its three components, as the scene holds them, run by the stand-in player.
public static class LauncherScene
{
    public static void Main()
    {
        Logger logger = new Logger();
        LauncherSettings settings = new LauncherSettings();
        settings.SupportedLauncherVersions = new string[0];
        Launcher launcher = new Launcher();
        launcher.Background = new Texture2D(1, 1);
        StandInPlayer.Run(logger, settings, launcher);
    }
}
