/*
 * Checks what the launcher does at start: it shows the news from welcome.txt and fetches the asset
 * version and launcher version files from the served site. It then compares the launcher version
 * with its own, 5. Failed or empty downloads and a mismatched version each end on their own
 * message.
 */
using System.IO;
using Xunit;

// The start-up checks, the out-of-date launcher and logging.
public class StartupTests
{
    [Fact]
    public void StartShowsTheNewsAndTheOutOfDateScreenForAnUnsupportedVersion()
    {
        Site site = new Site();
        // Any version but 5 counts as out of date, whether higher like 6 or lower like 4.
        site.Write("launcherversion.txt", "6\n");
        using (LauncherRun run = site.Start())
        {
            run.WaitFor("Welcome to the launcher's test server!\nThis news is served from stubs/site on your own machine.");
            run.WaitFor("This launcher is out of date! This is version 5 but you need version 6.");
            run.WaitFor("[Go To Website And Quit]");
        }
    }

    [Fact]
    public void FailedDownloadsAtStart()
    {
        Site site = new Site();
        site.Write("welcome.txt", "");
        File.Delete(site.Dir + "/fileversion.txt");
        using (LauncherRun run = site.Start())
        {
            run.WaitFor("Project: Gorgon news does not seem to be available right now.");
            run.WaitFor("Could not download asset version file!\nFile: file://" + site.Dir + "/fileversion.txt");
        }
        site.Write("launcherversion.txt", "");
        // With -fileversion given, the deleted fileversion.txt is no longer needed, so the run
        // reaches the launcher version file, now empty.
        using (LauncherRun run = site.Start("-fileversion", "1"))
        {
            run.WaitFor("Could not download launcher version file! File is empty");
        }
    }

    [Fact]
    public void OutOfDateLauncherGoesToTheWebsiteAndQuits()
    {
        Site site = new Site();
        site.Write("launcherversion.txt", "4");
        using (LauncherRun run = site.StartOn("OSXPlayer"))
        {
            run.WaitFor("This is version 5 but you need version 4.");
            run.Type("Go To Website And Quit");
            run.WaitFor("Opening URL: http://www.game.example/game/play-now");
            run.Exited();
        }
    }

    [Fact]
    public void ErrorsOnTheMainThreadBecomeTheMessageButDebugLinesDoNot()
    {
        Site site = new Site();
        using (LauncherRun run = site.Start("-saveto", site.Games, "-debug"))
        {
            run.WaitFor("All done!");
            Assert.True(File.Exists(site.Games + "/MacPlayer.app/Contents/Data.txt"));
            // Deleting the folder first makes the uninstall's delete throw, and the exception's
            // text becomes the message.
            Directory.Delete(site.Games + "/MacPlayer.app", true);
            run.Type("Options...", "Uninstall Game...", "Yes, Delete!");
            run.WaitFor("DirectoryNotFoundException: Could not find a part of the path");
        }
    }
}
