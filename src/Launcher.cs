/*
 * Runs a launcher window as a small state machine: each frame Update moves Mode from waiting for
 * settings to an out-of-date screen, an install-folder prompt, or a background manifest download,
 * and OnGUI draws the panel that Mode selects. CoroProcessManifest starts a WorkTask thread, polls
 * it four times a second and then sets doneAndReady, which turns the status area into Play and
 * Options buttons. While the thread runs, status, progress and fatal errors are read from CurTask;
 * otherwise they come from stored messages and Logger's fatal message. Launching sets the
 * executable bit, builds a command line from settings and PlayerPrefs, starts the process and sets
 * readyToDie, which makes the next Update end the launcher.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

public class Launcher : MonoBehaviour
{
    /// <summary>
    /// Chooses which panel OnGUI draws in the bottom area; the Mode field starts at ShowingPatcher
    /// because that is the first member.
    /// </summary>
    private enum GuiMode
    {
        ShowingPatcher, ShowingInstallPrompt, ShowingOptionsButtons,
        ShowingUninstallConfirmation, ShowingSafeModeInstructions, ShowingWrongVersionScreen,
        ShowingAdvancedGraphicsOptions
    }

    public Texture2D Background;

    /// <summary>
    /// Task whose thread feeds the status text, progress bar and error properties; null until
    /// CoroProcessManifest creates it.
    /// </summary>
    private WorkTask CurTask;
    /// <summary>
    /// Shown only when no task thread is running, since the StatusMessage getter prefers the
    /// running task's name.
    /// </summary>
    string statusMessage = "Initializing...";
    string installDir = string.Empty;
    /// <summary>
    /// Backs the arguments text field, but GetAllArguments reloads it from PlayerPrefs at launch,
    /// so only text saved with Back reaches the game.
    /// </summary>
    string passThruParams = string.Empty;

    private Vector2 NewsScrollXY;
    private string FyiMessage;
    /// <summary>
    /// Set when the manifest coroutine ends, even with errors; it enables the Play button and lets
    /// headless mode exit.
    /// </summary>
    private bool doneAndReady;
    private bool runningGame;
    /// <summary>
    /// Checked at the end of every Update; once true the launcher terminates on that frame.
    /// </summary>
    private bool readyToDie;
    /// <summary>
    /// Keeps Update from starting the manifest coroutine more than once.
    /// </summary>
    private bool startedProcessing;
    private GuiMode Mode;
    private string installDirError;
    /// <summary>
    /// Raised by the prompt's Save button or Return key during OnGUI, then consumed and cleared by
    /// the next Update.
    /// </summary>
    private bool installDirChosen;

    /// <summary>
    /// Index into RenderModes: 0 adds no flag, 1 adds -force-d3d11 and 2 adds -force-opengl in
    /// GetAllArguments.
    /// </summary>
    private int curRenderMode;
    private string[] RenderModes = { "DirectX 9", "DirectX 11", "OpenGL" };
    /// <summary>
    /// Never written to PlayerPrefs, so it only affects launches from this session.
    /// </summary>
    private bool showScreenPicker;

    protected static Texture2D fillRectPixel;

    static private readonly string ErrorColor = "#770000";
    static private readonly string GoColor = "#44ff44";

    /// <summary>
    /// Recolours one shared 1x1 texture and stretches it over r; the pixel is created once on first
    /// use and reused for every fill.
    /// </summary>
    public static void FillRect(Rect r, Color c)
    {
        if (fillRectPixel == null)
        {
            fillRectPixel = new Texture2D(1, 1);
            fillRectPixel.wrapMode = TextureWrapMode.Repeat;
        }
        fillRectPixel.SetPixel(0, 0, c);
        // Apply uploads the changed pixel; without it the texture would keep drawing its previous
        // colour.
        fillRectPixel.Apply();

        GUI.DrawTexture(r, fillRectPixel);
    }

    // If Logger has an ongoing fatal error, show that. Otherwise, if CurTask has a non-recoverable error, show that.
    // If both we're screwed.
    private string FatalErrorMessage
    {
        set
        {
            // An empty value clears the error; a non-empty one is also written to the Unity error
            // log.
            Logger.FatalErrorMessage = value;
            if (Logger.FatalErrorMessage != string.Empty) UnityEngine.Debug.LogError(Logger.FatalErrorMessage);
        }

        get
        {
            // A task error counts as fatal unless it is the only error and was flagged
            // recoverable, because IsLastErrorRecoverable requires exactly one logged error.
            if (CurTask != null && CurTask.HasLoggedErrors() && !CurTask.IsLastErrorRecoverable())
            {
                return CurTask.GetErrorMessages();
            }
            return Logger.FatalErrorMessage;
        }
    }

    private string StatusMessage
    {
        set
        {
            statusMessage = value;
        }

        get
        {
            if (CurTask != null && !CurTask.IsThreadDone())
            {
                return CurTask.CurrentTask;
            }

            // An empty stored message falls back to the startup text so the status box is never
            // blank.
            if (statusMessage == string.Empty) return "Initializing...";
            return statusMessage;
        }
    }



    /// <summary>
    /// Returns the finished fraction from 0 to 1, or -1 when there is no task or no known total;
    /// for example 250 of 1000 steps gives 0.25, and DoPatcherScreen treats -1 as having no
    /// percentage to show.
    /// </summary>
    private float GetPercentComplete()
    {
        if (CurTask != null && CurTask.NumTaskSteps > 0)
        {
            // The step counts are 64-bit integers, so the cast to float must come before the
            // division or the result would stay 0 until the last step.
            return (float) CurTask.CurrentTaskStep / CurTask.NumTaskSteps;
        }
        return -1;
    }

    void Update()
    {
        // Acts only once settings are loaded, no fatal error is shown and the patcher screen is
        // up; after a folder is accepted, Mode returns to ShowingPatcher and this check runs
        // again.
        if (!startedProcessing && LauncherSettings.Instance.IsReady && FatalErrorMessage == string.Empty && Mode == GuiMode.ShowingPatcher)
        {
            if (LauncherSettings.Instance.IsLauncherOutOfDate)
            {
                Mode = GuiMode.ShowingWrongVersionScreen;
            }
            else if (LauncherSettings.Instance.IsDirectoryPromptAppropriate)
            {
                Mode = GuiMode.ShowingInstallPrompt;
                // Prefills the text field with the default folder.
                installDir = LauncherSettings.Instance.GetDefaultInstallDirectory();
                installDirError = string.Empty;
            }
            else
            {
                startedProcessing = true;
                StartCoroutine(CoroProcessManifest());
            }
        }
        else if (Mode == GuiMode.ShowingInstallPrompt && installDirChosen)
        {
            // Cleared first so a single Save press is handled once, even when the folder is
            // rejected.
            installDirChosen = false;
            // An empty result means the folder was accepted; any other text is the reason it was
            // not, shown by DoInstallPrompt.
            installDirError = LauncherSettings.Instance.SetDefaultInstallDirectory(installDir);
            if (installDirError == string.Empty)
                Mode = GuiMode.ShowingPatcher;
            else
            {
                // If the user blanked the field, the original default is put back so the box is
                // not left empty.
                if (installDir.Trim() == string.Empty)
                    installDir = LauncherSettings.Instance.GetOriginalDefaultInstallDirectory();
            }
        }
        else if (LauncherSettings.Instance.IsInHeadlessMode)
        {
            // Headless mode has no buttons, so it exits when the download finishes or an error
            // appears; the executable bit is set only when Logger holds no fatal message, so a
            // task error alone does not prevent it.
            if (FatalErrorMessage != string.Empty || doneAndReady)
            {
                // The readyToDie guard makes the executable bit get set only once.
                if (!readyToDie)
                {
                    if (Logger.FatalErrorMessage == string.Empty)
                    {
                        SetExecutableBit(FullExecutableName);
                    }
                    readyToDie = true;
                }
            }
        }

        // Runs after whichever branch above was taken, so setting readyToDie anywhere (StartGame,
        // the wrong-version button, headless mode) ends the launcher on the next frame.
        if (readyToDie)
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.LinuxPlayer)
            {
                Process.GetCurrentProcess().Kill(); // Workaround for b/c doing AllowQuit and then Application.Quit
                                                    // creates spurious errors in the log file.
            }
            else
            {
                Application.Quit();
            }
        }
    }

    IEnumerator CoroProcessManifest()
    {
        Logger.Log("(Files downloading to " + LauncherSettings.Instance.LocalAppDir + ")");
        Logger.Log("Finding files that need downloading...");
        FyiMessage = "(Files downloading to " + LauncherSettings.Instance.LocalAppDir + ")\n";
        StatusMessage = "Finding files that need downloading";

        // The last handled checksum is passed in so the worker can skip downloading when the
        // manifest has not changed.
        WorkTask_DownloadManifest curTask = new WorkTask_DownloadManifest(LauncherSettings.Instance.Fixup(LauncherSettings.Instance.AssetsUrlDir), 
            LauncherSettings.Instance.LocalAppDir,
            LauncherSettings.Instance.LastHandledManifestChecksum);
        CurTask = curTask;
        CurTask.StartThread();

        // Waiting in a coroutine keeps the main thread free, so OnGUI keeps drawing the task's
        // progress meanwhile.
        while (!CurTask.IsThreadDone())
            yield return new WaitForSeconds(0.25f);

        // Called on the main thread, and only after the worker thread has stopped.
        CurTask.DoPostThreadWork();
        // Any logged error, recoverable or not, leaves the checksum unsaved, so the next launch
        // checks the files again.
        if (CurTask.HasLoggedErrors())
        {
            StatusMessage = "Done, but there were errors. Try restarting the launcher.";
        }
        else
        {
            StatusMessage = "All done!";
            // The checksum is remembered only after a clean run, which is what allows a later
            // launch to skip all downloads.
            LauncherSettings.Instance.LastHandledManifestChecksum = curTask.manifestChecksum;
        }
        doneAndReady = true;
    }

    private string FullExecutableName
    {
        get
        {
            if (LauncherSettings.Instance.ExecutableName.EndsWith("*"))
            {
                // Search for anything that appears executable.
                string dirName = LauncherSettings.Instance.LocalAppDir + LauncherSettings.Instance.ExecutableName.Substring(0, LauncherSettings.Instance.ExecutableName.Length-1);
                if (!dirName.EndsWith("/")) dirName += "/";
                string result = string.Empty;
                // The first file that is not a .meta file is taken, but any later path containing
                // ".exe" or ".app" replaces it, so the last such match in enumeration order wins.
                foreach (string file in Directory.GetFiles(dirName))
                {
                    if (file.Contains(".meta")) continue;
                    if (result == string.Empty) result = file;

                    // This is a pretty boneheaded/hardwared method... if we start supporting non-Windows platforms,
                    // then there's probably a lot more we need to think about.
                    if (file.Contains(".exe")) result = file;

                    // On Mac, the name of the folder is the full name, and we want to fire it up.
                    if (file.Contains(".app")) result = file;

                }

                if (result == string.Empty)
                {
                    // Shows the error in place of all controls; callers test FatalErrorMessage
                    // before starting the game.
                    FatalErrorMessage = "No executable found in " + dirName;
                }
                UnityEngine.Debug.Log("Found reasonable-looking executable '" + result + "'");
                return result;
            }
            else
            {
                return LauncherSettings.Instance.LocalAppDir + LauncherSettings.Instance.ExecutableName;
            }
        }
    }

    /// <summary>
    /// Adds the high attribute bit to the file's existing attributes; any exception becomes the
    /// fatal message, which callers test before calling StartGame.
    /// </summary>
    void SetExecutableBit(string filename)
    {
        FileInfo fi = new FileInfo(filename);
        StatusMessage = "Setting Executable " + fi.FullName;
        try
        {
            // Mono maps this high bit to the Unix executable permission.
            File.SetAttributes(fi.FullName, File.GetAttributes(fi.FullName) | (System.IO.FileAttributes)unchecked((int)0x80000000));
        }
        catch (Exception ex)
        {
            // The "#1" tag tells this failure apart from the "#2" launch failure in StartGame.
            FatalErrorMessage = ex.Message + " (#1 - " + ex.GetType().ToString() + ")";
        }
    }

    /// <summary>
    /// Joins the parts with single spaces in a fixed order: settings arguments, -safemode, render
    /// flag, screen selector, then saved user arguments. For example, empty settings, safe mode and
    /// RenderMode 2 give "-safemode -force-opengl".
    /// </summary>
    string GetAllArguments(bool safeMode)
    {
        string args = LauncherSettings.Instance.PassThruArguments;

        if (safeMode)
        {
            if (args != string.Empty) args = args + " ";
            args = args + "-safemode";
        }

        // Reads the saved value rather than the on-screen selection and overwrites curRenderMode
        // with it.
        curRenderMode = PlayerPrefs.GetInt("RenderMode", 0);  // Null pref = DirectX9
        if (curRenderMode != 0)
        {
            if (args != string.Empty) args = args + " ";
            switch (curRenderMode)
            {
                case 1:
                    args = args + "-force-d3d11";
                    break;

                case 2:
                    args = args + "-force-opengl";
                    break;
            }
        }

        if (showScreenPicker)
        {
            if (args != string.Empty) args = args + " ";
            args = args + "-show-screen-selector";
        }

        passThruParams = PlayerPrefs.GetString("PassThruArguments", string.Empty).Trim();
        if (passThruParams != string.Empty)
        {
            if (args != string.Empty) args = args + " ";
            args = args + passThruParams;
        }

        return args;
    }

    /// <summary>
    /// Starts the game without waiting for it; on success the launcher exits on the next Update,
    /// and on failure it stays open showing the error.
    /// </summary>
    void StartGame(string filename, bool safeMode)
    {
        FileInfo fi = new FileInfo(filename);
        StatusMessage = "Starting " + fi.FullName;
        try
        {
            Process p = new Process();
            p.StartInfo.FileName = fi.FullName;
            var argsAll = GetAllArguments(safeMode);
            // Arguments are left unset when there is nothing to pass.
            if (argsAll != string.Empty)
            {
                Logger.Log("Passing through arguments: " + argsAll);
                p.StartInfo.Arguments = argsAll;
            }
            p.Start();
            readyToDie = true;
        } catch (Exception ex)
        {
            FatalErrorMessage = "Error when starting game: " + ex.Message + " (#2 - " + ex.GetType().ToString() + ")";
        }
    }

    /// <summary>
    /// Aborts the worker only if it was started and is still running, so quitting mid-download does
    /// not leave the thread alive.
    /// </summary>
    void OnApplicationQuit()
    {
        if (CurTask != null && CurTask.IsStarted() && !CurTask.IsThreadDone())
        {
            CurTask.Abort();
        }
    }

    void OnGUI()
    {
        FillRect(new Rect(0, 0, Screen.width, Screen.height), Color.gray);

        Rect headerRegion = new Rect(10, 10, Screen.width - 20, Screen.height - 175);
        // Centres the image in the header region; on a 768-pixel-high screen the region spans y 10
        // to 603, so the image is centred on y 306.5.
        GUI.DrawTexture(new Rect(Screen.width/2 - Background.width/2, (headerRegion.y + (headerRegion.height/2)) - (Background.height/2), Background.width, Background.height), Background);

        if (LauncherSettings.Instance.NewsLines != null)
        {
            GUI.Box(headerRegion, string.Empty);

            GUI.Box(headerRegion, string.Empty);
            GUILayout.BeginArea(headerRegion);
            // The scroll position is kept in a field so it carries over from frame to frame.
            NewsScrollXY = GUILayout.BeginScrollView(NewsScrollXY);
            foreach (string line in LauncherSettings.Instance.NewsLines)
            {
                GUILayout.Label(line);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // A fatal error replaces every panel, so no buttons remain; the message is drawn in red
        // after the FYI text.
        if (FatalErrorMessage != string.Empty)
        {
            Rect statusRegion = new Rect(10, Screen.height - 150, Screen.width - 20, 100);
            GUI.Box(statusRegion, FyiMessage + "<color=" + ErrorColor + ">" + FatalErrorMessage + "</color>");
        }
        else
        {
            Rect r = new Rect(10, Screen.height - 150, Screen.width - 20, 125);

            if (Mode == GuiMode.ShowingInstallPrompt)
            {
                GUILayout.BeginArea(r);
                DoInstallPrompt();
                GUILayout.EndArea();
            }
            else if (Mode == GuiMode.ShowingOptionsButtons)
            {
                GUILayout.BeginArea(r);
                DoOptionsBox();
                GUILayout.EndArea();
            }
            else if (Mode == GuiMode.ShowingUninstallConfirmation)
            {
                GUILayout.BeginArea(r);
                DoUninstallConfirmation();
                GUILayout.EndArea();
            }
            else if (Mode == GuiMode.ShowingSafeModeInstructions)
            {
                GUILayout.BeginArea(r);
                DoSafeModeInstructions();
                GUILayout.EndArea();
            }
            else if (Mode == GuiMode.ShowingWrongVersionScreen)
            {
                GUILayout.BeginArea(r);
                DoWrongVersionScreen();
                GUILayout.EndArea();
            }
            else if (Mode == GuiMode.ShowingAdvancedGraphicsOptions)
            {
                // This panel gets the rectangle itself because it draws its own box and opens its
                // own layout area.
                DoAdvancedGraphicsOptions(r);
            }
            else
            {
                DoPatcherScreen();
            }
        }
    }

    /// <summary>
    /// Only records that a choice was made; the folder is validated and saved by Update.
    /// </summary>
    void DoInstallPrompt()
    {
        GUILayout.Label("Where should files be downloaded to? (This will require several GB of free drive space.)");
        if (installDirError != string.Empty)
        {
            GUILayout.Label("<color=" + ErrorColor + ">" + installDirError + "</color>");
        }

        GUILayout.BeginHorizontal();
        installDir = GUILayout.TextField(installDir, GUILayout.ExpandWidth(true));
        if (GUILayout.Button("Save", GUILayout.Width(200))) installDirChosen = true;
        else if (Event.current.isKey && Event.current.keyCode == KeyCode.Return) installDirChosen = true;
        GUILayout.EndHorizontal();
    }

    void DoOptionsBox()
    {
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Go To Website"))
        {
            Application.OpenURL(LauncherSettings.Instance.WebsiteUrl);
        }
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Start In Safe Mode..."))
        {
            Mode = GuiMode.ShowingSafeModeInstructions;
        }
        GUILayout.FlexibleSpace();

        // The render-mode choices are shown only on Windows.
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            if (GUILayout.Button("Special Graphics Options..."))
            {
                // Reloads the saved mode so the selection grid starts from the stored value and
                // drops any unsaved pick.
                curRenderMode = PlayerPrefs.GetInt("RenderMode", 0);
                Mode = GuiMode.ShowingAdvancedGraphicsOptions;
            }
            GUILayout.FlexibleSpace();
        }

        // Clearing the checksum makes the worker compare and download files instead of skipping
        // because the manifest is unchanged. Resetting doneAndReady after StartCoroutine works
        // because the coroutine sets it only after the thread finishes, at least one yield later.
        if (GUILayout.Button("Validate Installation"))
        {
            Mode = GuiMode.ShowingPatcher;
            startedProcessing = true;
            LauncherSettings.Instance.LastHandledManifestChecksum = string.Empty;
            StartCoroutine(CoroProcessManifest());
            doneAndReady = false;
        }
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Uninstall Game..."))
        {
            Mode = GuiMode.ShowingUninstallConfirmation;
        }
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Back"))
        {
            Mode = GuiMode.ShowingPatcher;
        }
        GUILayout.FlexibleSpace();

        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
    }

    void DoUninstallConfirmation()
    {
        // Word wrap is turned on for the shared box style and then restored, so other boxes keep
        // their original setting.
        bool temp = GUI.skin.box.wordWrap;
        GUI.skin.box.wordWrap = true;
        GUILayout.Box("<i>This will delete all the downloaded files in " + LauncherSettings.Instance.LocalAppDir + ", but will leave any screen shots you took. You will also need to manually delete this launcher program, because it can't delete itself. (Later, the game will have a normal uninstall procedure, but it's alpha.)</i>",
            GUILayout.MinHeight(70));
        GUI.skin.box.wordWrap = temp;
        GUILayout.Box("Really delete all the downloaded files?");
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Yes, Delete!"))
        {
            Directory.Delete(LauncherSettings.Instance.LocalAppDir, true);
            // Forgetting the checksum makes the next start check and download the files again.
            LauncherSettings.Instance.LastHandledManifestChecksum = string.Empty;
            // Going through the fatal-message channel makes OnGUI hide every button, leaving only
            // this notice.
            Logger.FatalErrorMessage = "Deleted " + LauncherSettings.Instance.LocalAppDir + ". You will also need to delete this launcher program!";
        }
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Cancel"))
        {
            Mode = GuiMode.ShowingPatcher;
        }
        GUILayout.FlexibleSpace();

        GUILayout.EndHorizontal();
    }

    void DoSafeModeInstructions()
    {
        bool temp = GUI.skin.box.wordWrap;
        GUI.skin.box.wordWrap = true;
        GUILayout.Box("<i>If the game is not displaying correctly after you changed the graphics settings, you can use this option to reset the resolution back to a safe one.</i>", GUILayout.MinHeight(40));
        GUI.skin.box.wordWrap = temp;

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("<color=" + GoColor + "><b>Start Game In Safe Mode</b></color>"))
        {
            // Same launch sequence as Play, but the safe-mode flag makes GetAllArguments add
            // -safemode.
            SetExecutableBit(FullExecutableName);
            if (FatalErrorMessage == string.Empty)
            {
                StartGame(FullExecutableName, true);
                runningGame = true;
            }
        }
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Cancel"))
        {
            Mode = GuiMode.ShowingPatcher;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// After the download, and while the game has not been launched, shows the status with Play and
    /// Options buttons; otherwise shows the status with a percentage and a progress bar.
    /// </summary>
    void DoPatcherScreen()
    {
        Rect statusRegion = new Rect(10, Screen.height - 150, Screen.width - 20, 75);
        Rect progRegion = new Rect(10, Screen.height - 75, Screen.width - 20, 10);
        Rect buttonRegion = new Rect(Screen.width / 2 - 175, Screen.height - 55, 350, 40);
        Rect optionsButtonRegion = new Rect(Screen.width - 150, Screen.height - 55, 100, 40);

        if (doneAndReady && !runningGame)
        {
            GUI.Box(statusRegion, FyiMessage + StatusMessage);
            if (GUI.Button(buttonRegion, "<color=" + GoColor + "><b>Play " + LauncherSettings.Instance.GameFriendlyName + "</b></color>"))
            {
                SetExecutableBit(FullExecutableName);
                if (FatalErrorMessage == string.Empty)
                {
                    StartGame(FullExecutableName, false);
                    // Hides the Play button after a launch attempt; a failed attempt is shown
                    // through the fatal message instead.
                    runningGame = true;
                }
            }
            else if (GUI.Button(optionsButtonRegion, "<i>Options...</i>"))
            {
                Mode = GuiMode.ShowingOptionsButtons;
            }
        }
        else
        {
            string progString = string.Empty;
            float progPerc = GetPercentComplete();
            // Truncates rather than rounds, so 0.257 is shown as 25%.
            if (progPerc != -1) progString = ": " + ((int)(progPerc * 100)).ToString() + "%";

            GUI.Box(statusRegion, FyiMessage + StatusMessage + progString);

            if (progString != string.Empty)
            {
                FillRect(progRegion, Color.white);
                // The red bar covers the finished fraction of the white one, for example a quarter
                // of the width at 0.25.
                FillRect(new Rect(progRegion.x, progRegion.y, progRegion.width * progPerc, progRegion.height), Color.red);
            }
        }
    }

    void DoWrongVersionScreen()
    {
        GUILayout.Box("<color=" + ErrorColor + ">This launcher is out of date!</color> " + LauncherSettings.Instance.GetVersionInfo() +
            " The button below will send you to the download page. We apologize for the hassle!");
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Go To Website And Quit"))
        {
            Application.OpenURL(LauncherSettings.Instance.NewLauncherUrl);
            // Opens the download page and then lets the next Update close this launcher.
            readyToDie = true;
        }
        GUILayout.FlexibleSpace();

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Choices are kept in fields while the panel is open; only Back writes the render mode and
    /// arguments to PlayerPrefs, and the screen-picker toggle is never saved.
    /// </summary>
    void DoAdvancedGraphicsOptions(Rect r)
    {
        GUI.Box(r, string.Empty);

        GUILayout.BeginArea(r);

        GUILayout.Label("Most graphics configuration is done from within the game, from the Options window. These settings are the ones that cannot be changed once the game begins, so have to be set before you start.");
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        GUILayout.Space(5);
        
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            GUILayout.Label("Graphics Mode (DirectX 9 is usually fastest): ");
            // The grid index matches the render flags in GetAllArguments.
            curRenderMode = GUILayout.SelectionGrid(curRenderMode, RenderModes, 3);

            GUILayout.FlexibleSpace();
            GUILayout.FlexibleSpace();
        }
        showScreenPicker = GUILayout.Toggle(showScreenPicker, "Choose Fullscreen Window Next Startup");

        GUILayout.FlexibleSpace();
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();

        GUILayout.Space(5);
        GUILayout.Label("Command Line Arguments (as instructed by support team): ");
        passThruParams = GUILayout.TextField(passThruParams, GUILayout.Width(200));
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Back"))
        {
            // GetAllArguments reads these values back when the game is launched.
            PlayerPrefs.SetInt("RenderMode", curRenderMode);
            PlayerPrefs.SetString("PassThruArguments", passThruParams);
            Mode = GuiMode.ShowingPatcher;
        }
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
    }


}
