using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class LauncherSettings : MonoBehaviour
{
    public static LauncherSettings Instance; // Instance of our settings, singleton

    public string GameFriendlyName = "Project: Gorgon";
    public string WebsiteUrl = "http://www.game.example";
    public string NewLauncherUrl = "http://www.game.example/game/play-now";

    public string GameDefaultFolderName = "ProjectGorgon";
    public string RegistrySuffix = string.Empty;

    public string Platform = "MacPlayer.app"; // Path to the OS specific files
    public string ExecutableName = "Contents/MacOS/Client"; // Path to the game executable

    public string LauncherVersion = "5"; // This is the LAUNCHER's version number.
    public string[] SupportedLauncherVersions; // Other launcher versions that are still accepted by the server.

    private string LogStartMessage = "Running Gorgon Launcher v6.0 - June 26, 2016"; // First line written to the log on startup

    public string LauncherVersionUrl = "http://www.game.example/launcherversion.txt";

    public string FileVersionUrl = "http://www.game.example/fileversion.txt";

    public string AssetsUrlDir = "http://cdn.game.example/v#/launcherpayloads/__PLATFORM__/";

    public string NewsUrl = "http://www.game.example/welcome.txt?ts=__TS__";

    private string dataPath; // Where we will save to and read from.
    private string passThruArguments; // Our arguments to pass from the launcher to the game
    private bool shouldDownloadFileVersion = true;
    private bool isInHeadlessMode; // whether we should set the -batchmode flag when running the game
    private bool promptForDir = true;
    private string lastHandledManifestChecksum = string.Empty;

    private string versionInfo;
    private string DownloadedLauncherVersion;
    private string DownloadedFileVersion;
    private string[] newsLines;

    private WWW wwwNews;
    private WWW wwwLauncherVersion;
    private WWW wwwFileVersion;

    public bool forceWipeInstallerSettings; // to test what happens when the launcher is run for the first time. Don't left this on for release!

    public string[] testCommandLineArguments; // Used in Editor builds instead of the real command line arguments

    private void Start()
    {
        if (Instance != null)
        {
            // We are currently not expecting there to be more than one Instance
            Debug.LogError("There should only be one LauncherSettings component!");
        }
        else
        {
            // But we will make it available to anyone who needs it as a static property
            Instance = this;
        }

        // Check if we should delete stored PlayerPrefs
        bool doReset = (Application.isEditor && forceWipeInstallerSettings);
        // GetCommandLineArgs always appends one empty string, so "-reset" is matched on its own
        // and needs no value after it.
        foreach (string arg in GetCommandLineArgs())
        {
            if (arg.ToLower().Trim() == "-reset")
            {
                doReset = true;
            }
        }

        // The reset runs before ProcessCommandLine, so the saved download folder and manifest
        // checksum read there come back empty and the user is prompted again.
        if (doReset)
        {
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
        }

        Application.runInBackground = true;

        ProcessCommandLine();

        // Starting at version 2.4, StandAlone builds default to 32-bit AND fullscreen, but there is a bug with Unity where PlayerPrefs doesn't allow us to save "fullscreen" until the user goes to the options and switches to fullscreen and back. I suspect that it's because some lock is still held by the main window. Anyway, really just exit fullscreen if it's enabled, because we don't allow people to choose fullscreen anyway.
        if (UnityEngine.Screen.fullScreen)
        {
            UnityEngine.Screen.fullScreen = false;
        }

        // BEGIN WORK
        Logger.Log(LogStartMessage);

        // Schedule the news
        wwwNews = new WWW(Fixup(NewsUrl));

        // Schedule the launcher version
        wwwLauncherVersion = new WWW(Fixup(LauncherVersionUrl));


        // Only even schedule the download of the file version if we weren't told what it is by the -fileversion command line argument
        if (shouldDownloadFileVersion)
        {
            wwwFileVersion = new WWW(Fixup(FileVersionUrl));
        }
    }

    // Update is called once per frame
    void Update()
    {
        // When our news comes back
        if (wwwNews != null && wwwNews.isDone)
        {
            // News failures are not fatal; a single explanatory line replaces the news instead.
            if (!string.IsNullOrEmpty(wwwNews.error) || string.IsNullOrEmpty(wwwNews.text))
            {
                newsLines = new[] { GameFriendlyName + " news does not seem to be available right now.\nError: " + wwwNews.error };
            }
            else
            {
                newsLines = wwwNews.text.Split('\n');
            }

            // Clean up
            wwwNews = null;
        }


        // When our launcher version comes back
        if (wwwLauncherVersion != null && wwwLauncherVersion.isDone)
        {
            if (!string.IsNullOrEmpty(wwwLauncherVersion.error))
            {
                Logger.FatalErrorMessage = "Could not download launcher version file!\nFile: " + wwwLauncherVersion.url + "\nError: " + wwwLauncherVersion.error;
            }
            else if (string.IsNullOrEmpty(wwwLauncherVersion.text))
            {
                Logger.FatalErrorMessage = "Could not download launcher version file! File is empty\nFile: " + wwwLauncherVersion.url + "\nError: " + wwwLauncherVersion.error;
            }
            else
            {
                // Store it so we can be sure we get the same one every time
                this.DownloadedLauncherVersion = wwwLauncherVersion.text.Trim();
                // A reply of only whitespace trims to empty and is treated as an out-of-date
                // launcher rather than a download failure.
                if (this.DownloadedLauncherVersion == string.Empty)
                {
                    this.versionInfo = "Could not parse launcher version file! (This probably means your launcher is out of date.)";
                }
                else if (this.DownloadedLauncherVersion != this.LauncherVersion)
                {
                    bool isSupportedLauncherVersion = false;

                    // SupportedLauncherVersions must be assigned in the inspector; a null array
                    // would throw here.
                    foreach (string supportedVersion in SupportedLauncherVersions)
                    {
                        if (this.DownloadedLauncherVersion == supportedVersion)
                        {
                            isSupportedLauncherVersion = true;
                            break;
                        }
                    }

                    if (!isSupportedLauncherVersion)
                    {
                        // Any non-null versionInfo makes IsLauncherOutOfDate true.
                        this.versionInfo = "This is version " + this.LauncherVersion + " but you need version " + this.DownloadedLauncherVersion + ".";
                    }
                }
            }
            wwwLauncherVersion = null;
        }

        // When our file version comes back
        if (wwwFileVersion != null && wwwFileVersion.isDone)
        {
            if (!string.IsNullOrEmpty(wwwFileVersion.error))
            {
                Logger.FatalErrorMessage = "Could not download asset version file!\nFile: " + wwwFileVersion.url + "\nError: " + wwwFileVersion.error;
            }
            else if (string.IsNullOrEmpty(wwwFileVersion.text))
            {
                Logger.FatalErrorMessage = "Could not download asset version file! File is empty\nFile: " + wwwFileVersion.url + "\nError: " + wwwFileVersion.error;
            }
            else
            {
                // Store it so we can be sure we get the same one every time
                this.DownloadedFileVersion = wwwFileVersion.text.Trim();
                // Only reached when the downloaded text was not empty, so this catches a reply of
                // only whitespace.
                if (this.DownloadedFileVersion == string.Empty)
                {
                    Logger.FatalErrorMessage = "Could not parse asset version file! That's pretty weird. Fatal error! ACK";
                }
            }
            wwwFileVersion = null;
        }


    }

    private void ProcessCommandLine()
    {
        // See if we have a data path saved
        try
        {
            // Set dataPath to what's saved in the settings.
            dataPath = PlayerPrefs.GetString("DownloadDir" + RegistrySuffix);
            if (!string.IsNullOrEmpty(dataPath))
            {
                // We already have one saved, so don't prompt.
                promptForDir = false;
            }

            this.lastHandledManifestChecksum = PlayerPrefs.GetString("ManifestChecksum" + RegistrySuffix);
        }
        catch (Exception e)
        {
            Logger.FatalErrorMessage = "Could not access settings: " + e.Message;
        }

        // If we're holding down alt, ask for a new dir anyway.
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
        {
            promptForDir = true;
        }

        // If we have still no dataPath, then use the asset download gorgon dir as the default. We'll save it as PlayerPrefs if the user selects this dir
        if (string.IsNullOrEmpty(dataPath))
        {
            // Forward slashes here match the form -saveto and SetDefaultInstallDirectory store, so
            // later path joins all use "/".
            dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/" + GameDefaultFolderName;
        }

        // Process command line arguments
        dataPath = dataPath.Replace("\\", "/");

        string lastArg = null;
        // Each argument is read as the value of the flag before it, so "-saveto C:/x" sets
        // dataPath to "C:/x"; a value that also names a flag is never read as a flag itself.
        foreach (string arg in GetCommandLineArgs())
        {
            if (lastArg != null)
            {
                switch (lastArg.ToLower())
                {
                    case "-saveto":
                        // Overwrite data path, and don't prompt for new one
                        this.dataPath = arg;

                        this.dataPath = this.dataPath.Replace("\\", "/");

                        // Remove trailing slash
                        if (this.dataPath.EndsWith("/"))
                        {
                            this.dataPath = this.dataPath.Remove(this.dataPath.Length - 1);
                        }

                        // This just gets sent to the client itself, because it doesn't expect it to be in the somewhat odd place it would otherwise end up. We don't actually use it in the launcher, because it will handle the data directory for us especially.
                        if (this.passThruArguments != string.Empty)
                        {
                            this.passThruArguments += " ";
                        }
                        this.passThruArguments += this.dataPath.Contains(" ") ? "-saveto \"" + this.dataPath + "\"" : "-saveto " + this.dataPath;

                        this.promptForDir = false;
                        break;

                    // These two flags take no value, but the argument after them is still consumed
                    // as lastArg's pair, so they must not be followed by a flag that needs one.
                    case "-automated":
                    case "-batchmode":
                        // Set a variable
                        isInHeadlessMode = true;
                        break;

                    case "-newsurl":
                        this.NewsUrl = arg;
                        break;

                    case "-launcherversionurl":
                        this.LauncherVersionUrl = arg;
                        break;

                    case "-fileversionurl":
                        this.FileVersionUrl = arg;
                        break;

                    case "-assetsurldir":
                        this.AssetsUrlDir = arg;
                        break;

                    // This must be set before Start calls Fixup, because Fixup only replaces "#"
                    // in URLs once DownloadedFileVersion is not null.
                    case "-fileversion":
                        this.DownloadedFileVersion = arg;
                        this.shouldDownloadFileVersion = false;
                        break;

                    case "-debug":
                        Logger.IsLoudDebug = true;
                        break;

                    case "-passthru":
                        if (passThruArguments != string.Empty)
                        {
                            passThruArguments += " ";
                        }
                        passThruArguments += arg;
                        break;

                }
            }
            lastArg = arg;
        }

        // Now sanity check
        try
        {
            // A saved or -saveto path that no longer exists falls back to prompting; any exception
            // from the check does the same.
            if (!promptForDir && !Directory.Exists(dataPath))
            {
                promptForDir = true;
            }
        }
        catch (Exception e)
        {
            Logger.Log(e.Message + " (#3 - " + e.GetType().ToString() + ")");
            promptForDir = true;
        }
    }

    public bool IsDirectoryPromptAppropriate
    {
        get
        {
            return promptForDir;
        }
    }

    // Best guess at what the install directory is, so the directory prompt can populate previously
    public string GetDefaultInstallDirectory()
    {
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // Shown to the user in backslash form on Windows, while dataPath itself is kept with
            // forward slashes.
            return dataPath.Replace("/", "\\");
        }

        return dataPath;
    }

    // The install directory we would use if nothing had been chosen yet
    public string GetOriginalDefaultInstallDirectory()
    {
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/" + GameDefaultFolderName;

        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            return dir.Replace("/", "\\");
        }

        return dir;
    }

    /// <summary>
    /// Returns an error message for the user, or string.Empty on success; dataPath and promptForDir
    /// are only changed on success.
    /// </summary>
    public string SetDefaultInstallDirectory(string dir)
    {
        dir = dir.Replace("\\", "/");

        // Trim off last slash and any spaces around dir
        dir = dir.Trim();
        if (dir.EndsWith("/"))
        {
            dir = dir.Remove(dir.Length - 1);
        }
        dir = dir.Trim();

        // Make sure dir isn't somewhere stupid
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // Checked on the lowercased path so "C:/Program Files/x" and "c:/program files" are
            // both refused, while "C:/Program Files2" is allowed.
            if (dir.ToLower().Contains("/program files/") || dir.ToLower().EndsWith("/program files"))
            {
                return "Cannot download data to Program Files directory! Please choose a different directory.";
            }

            if (dir.ToLower().Contains("/windows/") || dir.ToLower().EndsWith("/windows"))
            {
                return "Cannot download data to Windows directory! Please choose a different directory.";
            }

        }

        // Make sure dir exists, as we'll be cd'ing into it
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception e)
        {
            return "Error: " + e.Message + " (#4 - " + e.GetType().ToString() + ")";
        }

        // Test general usability of the directory for file writing
        try
        {
            string testDir = "testDirectory";
            string testFile = "dummy.exe";

            // A file is actually written and removed because Directory.CreateDirectory succeeding
            // does not prove files can be written there.
            Directory.CreateDirectory(dir + "/" + testDir);
            StreamWriter testFileWriter = File.CreateText(dir + "/" + testDir + "/" + testFile);
            testFileWriter.Write("test");
            testFileWriter.Close();

            // Ensure it actually exists
            if (File.Exists(dir + "/" + testDir + "/" + testFile))
            {
                Logger.Log("Wrote to " + dir + "/" + testDir + "/" + testFile);
            }

            File.Delete(dir + "/" + testDir + "/" + testFile);
            Directory.Delete(dir + "/" + testDir);

        }
        catch (Exception e)
        {
            return "Invalid file permissions: " + e.Message;
        }

        // Save to the settings
        try
        {
            PlayerPrefs.SetString("DownloadDir" + RegistrySuffix, dir);
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            // A failure to save the choice is reported as fatal, but the directory is still used
            // for this run.
            Logger.FatalErrorMessage = "Could not save settings: " + e.Message;
        }

        dataPath = dir;

        promptForDir = false;

        // Success, return an empty string (no error)
        return string.Empty;
    }

    /// <summary>
    /// True once both version downloads have finished or were never scheduled; the news download is
    /// not waited on.
    /// </summary>
    public bool IsReady
    {
        get
        {
            // With -fileversion given, wwwFileVersion stays null, so only the launcher version
            // gates readiness.
            return (wwwLauncherVersion == null && wwwFileVersion == null);
        }
    }

    public string[] NewsLines
    {
        get
        {
            return newsLines;
        }
    }

    public string LocalAppDir
    {
        get
        {
            // For example dataPath "C:/Games" with the Mac platform gives
            // "C:/Games/MacPlayer.app/".
            return dataPath + "/" + Platform + "/";
        }
    }

    /// <summary>
    /// The setter writes PlayerPrefs only when the value changes, which avoids a save on every
    /// repeated assignment.
    /// </summary>
    public string LastHandledManifestChecksum
    {
        get
        {
            return this.lastHandledManifestChecksum;
        }
        set
        {
            if (value != this.lastHandledManifestChecksum)
            {
                this.lastHandledManifestChecksum = value;
                PlayerPrefs.SetString("ManifestChecksum" + RegistrySuffix, this.lastHandledManifestChecksum);
                PlayerPrefs.Save();
            }
        }
    }

    public string PassThruArguments
    {
        get
        {
            string result = this.passThruArguments;

            if (result != string.Empty)
            {
                result += " ";
            }

            result += "-screenshotdir ";

            // Quotes are added only when the path holds a space, e.g. "C:/My Games" gives
            // -screenshotdir "C:/My Games/screenshots".
            if (dataPath.Contains(" "))
            {
                result += "\"";
            }

            result = result + dataPath + "/screenshots";

            if (dataPath.Contains(" "))
            {
                result += "\"";
            }

            return result;
        }
    }

    public bool IsInHeadlessMode
    {
        get
        {
            return isInHeadlessMode;
        }
    }

    public bool IsLauncherOutOfDate
    {
        get
        {
            return (this.versionInfo != null);
        }

    }

    public string GetVersionInfo()
    {
        return this.versionInfo;
    }

    public string Fixup(string s)
    {
        // Ticks make every news request URL different, e.g. "welcome.txt?ts=__TS__" becomes
        // "welcome.txt?ts=636025..." each run.
        s = s.Replace("__TS__", DateTime.Now.Ticks.ToString());
        s = s.Replace("__PLATFORM__", this.Platform);

        if (DownloadedFileVersion != null)
        {
            s = s.Replace("#", this.DownloadedFileVersion);
        }

        return s;
    }

    public List<string> GetCommandLineArgs()
    {
        string[] args;

        if (Application.isEditor)
        {
            args = testCommandLineArguments;
        }
        else
        {
            args = Environment.GetCommandLineArgs();
        }

        List<string> commandLineArgs = new List<string>();
        commandLineArgs.AddRange(args);
        // The empty entry lets a flag that is the last real argument still be seen as lastArg, and
        // it is then handed that empty string as its value.
        commandLineArgs.Add(string.Empty);

        return commandLineArgs;
    }
}
