/*
 * Drives the launcher end to end through a Site, which supplies a home folder, a games folder and
 * the served site folder. Start or StartOn runs the launcher, StartOn as the named player
 * platform, and each run ends with its using block. WaitFor blocks until the text is on screen.
 * Type enters each argument in turn, as text for the field or as a button or key to press, as the
 * calls show. The game's start is checked through the "Client started with" and "Client argument"
 * lines on screen.
 */
using System.IO;
using Xunit;

// The launcher's screens, driven as a user does.
public class ScreensTests
{
    const string Prompt = "Where should files be downloaded to?";

    [Fact]
    public void DownloadFolderPrompt()
    {
        Site site = new Site();
        // The prompt's field first shows the default folder under the home's .local/share.
        string original = "[text: " + site.Home + "/.local/share/ProjectGorgon]";
        File.WriteAllText(site.Home + "/a-file", string.Empty);
        using (LauncherRun run = site.Start())
        {
            run.WaitFor(Prompt);
            run.WaitFor(original);
            // a-file is a plain file, so no folder can be made below it and Save shows an error;
            // saving an empty field then restores the default.
            run.Type(site.Home + "/a-file/games", "Save");
            run.WaitFor("Error: ");
            run.Type(string.Empty, "Save");
            run.WaitFor(original);
            run.Type(site.Games, "Return");
            // Files go into a MacPlayer.app folder inside the chosen folder.
            run.WaitFor("(Files downloading to " + site.Games + "/MacPlayer.app/)");
            run.WaitFor("All done!");
        }
        // The chosen folder is remembered, so this run skips the prompt; -reset or holding LeftAlt
        // at start brings it back.
        using (LauncherRun run = site.Start())
        {
            run.WaitFor("All done!");
            Assert.DoesNotContain(Prompt, run.Screen);
        }
        using (LauncherRun run = site.Start("-reset"))
        {
            run.WaitFor(Prompt);
        }
        using (LauncherRun run = site.Start())
        {
            run.Type("LeftAlt");
            run.WaitFor(Prompt);
        }
    }

    [Fact]
    public void PromptReturnsForAMissingFolderAndRefusesProgramFilesOnWindows()
    {
        Site site = new Site();
        // With the -saveto folder deleted the prompt returns, and on WindowsPlayer a path
        // containing Program Files is refused.
        Directory.Delete(site.Games);
        using (LauncherRun run = site.StartOn("WindowsPlayer", "-saveto", site.Games))
        {
            run.WaitFor(Prompt);
            run.Type(site.Home + "/Program Files/Game", "Save");
            run.WaitFor("Cannot download data to Program Files directory! Please choose a different directory.");
        }
    }

    [Fact]
    public void PlayStartsTheGameWithItsArgumentsAndQuits()
    {
        Site site = new Site();
        string games = site.Home + "/my games";
        Directory.CreateDirectory(games);
        // Arguments after -passthru reach the game after -saveto, and a folder with a space stays
        // one argument. The game also gets -screenshotdir pointing into the games folder.
        using (LauncherRun run = site.Start("-saveto", games, "-passthru", "-windowed"))
        {
            run.WaitFor("All done!");
            run.Type("Play Project: Gorgon");
            run.WaitFor("Client started with: -saveto " + games + " -windowed -screenshotdir " + games + "/screenshots\n");
            run.WaitFor("Client argument: -saveto\nClient argument: " + games + "\n");
            run.Exited();
        }
    }

    [Fact]
    public void OptionsGoToWebsiteAndStartInSafeMode()
    {
        Site site = new Site();
        using (LauncherRun run = site.StartOn("OSXPlayer", "-saveto", site.Games))
        {
            run.WaitFor("All done!");
            run.Type("Options...", "Go To Website");
            run.WaitFor("Opening URL: http://www.game.example");
            run.Type("Start In Safe Mode...");
            run.WaitFor("you can use this option to reset the resolution back to a safe one.");
            // Cancel closes the dialog without starting the game, so Options must be opened again;
            // confirming appends -safemode after -screenshotdir.
            run.Type("Cancel", "Options...", "Start In Safe Mode...", "Start Game In Safe Mode");
            run.WaitFor("Client started with: -saveto " + site.Games + " -screenshotdir " + site.Games + "/screenshots -safemode\n");
            run.Exited();
        }
    }

    [Fact]
    public void SpecialGraphicsOptionsOnWindowsArePassedToTheGame()
    {
        Site site = new Site();
        using (LauncherRun run = site.StartOn("WindowsPlayer", "-saveto", site.Games))
        {
            run.WaitFor("All done!");
            // DirectX 11 becomes -force-d3d11 and the fullscreen window choice becomes
            // -show-screen-selector. The typed -nolog is passed as it stands, all in that order
            // after -screenshotdir.
            run.Type("Options...", "Special Graphics Options...", "DirectX 11", "Choose Fullscreen Window Next Startup", "-nolog");
            run.WaitFor("(o) DirectX 11");
            run.WaitFor("[x] Choose Fullscreen Window Next Startup");
            run.WaitFor("[text: -nolog]");
            run.Type("Back", "Play Project: Gorgon");
            run.WaitFor("Client started with: -saveto " + site.Games + " -screenshotdir " + site.Games + "/screenshots -force-d3d11 -show-screen-selector -nolog\n");
            run.Exited();
        }
    }

    [Fact]
    public void ValidateBringsBackADeletedFileAndUninstallDeletesTheGame()
    {
        Site site = new Site();
        string data = site.Games + "/MacPlayer.app/Contents/Data.txt";
        using (LauncherRun run = site.Start("-saveto", site.Games))
        {
            run.WaitFor("All done!");
            File.Delete(data);
            run.Type("Options...", "Validate Installation");
            run.WaitFor("All done!");
            Assert.True(File.Exists(data));
            // The first Cancel keeps the game. After Yes, only MacPlayer.app is deleted while the
            // games folder stays, and the next run downloads everything again.
            run.Type("Options...", "Uninstall Game...", "Cancel", "Options...", "Uninstall Game...");
            run.WaitFor("Really delete all the downloaded files?");
            run.Type("Yes, Delete!");
            run.WaitFor("Deleted " + site.Games + "/MacPlayer.app/. You will also need to delete this launcher program!");
            Assert.False(Directory.Exists(site.Games + "/MacPlayer.app"));
            Assert.True(Directory.Exists(site.Games));
        }
        using (LauncherRun run = site.Start("-saveto", site.Games))
        {
            run.WaitFor("All done!");
            Assert.True(File.Exists(data));
        }
    }

    [Fact]
    public void HeadlessRunDownloadsSetsTheExecutableBitAndQuits()
    {
        Site site = new Site();
        // With -batchmode the launcher downloads, marks Client executable and exits without
        // starting it.
        using (LauncherRun run = site.Start("-saveto", site.Games, "-batchmode"))
        {
            run.Exited();
            Assert.True(Site.IsExecutable(site.Games + "/MacPlayer.app/Contents/MacOS/Client"));
            Assert.DoesNotContain("Client started", run.Screen);
        }
    }

    [Fact]
    public void ClosingTheWindowAbortsTheDownload()
    {
        Site site = new Site();
        using (SlowServer server = new SlowServer(site.Dir))
        using (LauncherRun run = site.StartOn("OSXPlayer", "-saveto", site.Games, "-assetsurldir", server.Url + "v#/launcherpayloads/__PLATFORM__/"))
        {
            run.WaitFor("Downloading 2 files");
            run.Interrupt();
            run.Exited();
        }
    }
}
