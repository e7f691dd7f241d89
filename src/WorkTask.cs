using System.Threading;
using System;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


/// <summary>
/// The WorkTask WorkTask_Download*** family of classes represent a long-winded task that runs
/// inside a separate thread. The idea is that your main code will spin off a task and then
/// periodically poll it to tell the user about progress, errors, etc.
/// 
/// WorkTask base class keeps track of progress. Call SetTaskStepSize() to initialize
/// the total number of things it expects to do; calle IncTaskStep() to increment it.
/// When the object is in a worker thread, those set the flag "isDirty" which later
/// can be accessed with IsDirty to draw any updated counters on the screen.
/// 
/// Users can also issue Errors or Log things. Errors are regarded as a public interface-
/// worker threads add errors to WorkTask, and then the parent thread can poll to show all
/// errors at once.
/// 
/// Logs are just debugging aides; they're typically set to the 'lastAction' string so that
/// the WorkTask always knows what its thread was doing last. See also "task", which is 
/// set when the worker thread is first starting out, and "lastAction" which is called
/// throughout as progress is made.
/// </summary>

public class WorkTask : WorkTaskLog
{
    /// <summary>
    /// Written by the worker thread through Log and Error and read by the UI thread through
    /// LastAction, with no locking, so a reader may see a value one update behind.
    /// </summary>
    protected string lastAction; // string of last thing the task did, which should show up in debugging messages
    protected string task; // what we're in the middle of doing
    protected Int64 curTaskStep; // Current step of the task (e.g. it might track a number of downloaded bytes)
    protected Int64 numTaskSteps;  // Max value of the above, e.g. number of bytes to download

    protected Thread workThread;

    /// <summary>
    /// Only ever set to true by the task; the caller must call ClearDirty after redrawing, so the
    /// next true means something changed after that redraw.
    /// </summary>
    protected bool isDirty; // data is changed since last time IsDirty was called
    protected int numErrors; // the current number of user-visible errors from this task
    protected string errorMsgs; // human-readable concatenation of all errors

    protected bool isLastErrorRecoverable;


    public WorkTask()
    {
    }

    public virtual void Log(string msg)
    {
        Debug.Log(msg);
        lastAction = msg;
        // Any log after an error marks that error as not recoverable, so IsLastErrorRecoverable
        // only holds while the recoverable error is the last thing the task reported.
        isLastErrorRecoverable = false;
        isDirty = true;
    }

    public virtual void Error(string msg, bool IsRecoverable = false)
    {
        Debug.LogError(msg);
        lastAction = "ERROR: " + msg;

        // Messages are joined with newlines; the first one gets no leading newline. Example: "A"
        // and then "B" give "A\nB".
        if (errorMsgs == null || errorMsgs == string.Empty)
        {
            errorMsgs = msg;
        }
        else
        {
            errorMsgs = errorMsgs + "\n" + msg;
        }
        numErrors++;
        isLastErrorRecoverable = IsRecoverable;
        isDirty = true;
    }

    public bool IsLastErrorRecoverable()
    {
        // A recoverable error only counts while it is the only error. With two errors this is
        // false, even if both were marked recoverable.
        return numErrors == 1 && isLastErrorRecoverable;
    }

    public void ClearRecoverableError()
    {
        if (isLastErrorRecoverable)
        {
            // Clears every error at once. This is only correct because IsLastErrorRecoverable
            // requires exactly one error.
            numErrors = 0;
            errorMsgs = null;
            isLastErrorRecoverable = false;
        }
    }

    public void SetTaskName(string name)
    {
        task = name;
        isDirty = true;
    }

    public void SetTaskStepSize(Int64 max)
    {
        // Resets progress to zero, so each new phase counts from zero toward its own maximum.
        curTaskStep = 0;
        numTaskSteps = max;
        isDirty = true;
    }

    public void IncTaskStep(Int64 amount)
    {
        // When the maximum is zero or less, steps are ignored, so progress stays at zero and the
        // UI shows no percentage.
        if (numTaskSteps > 0)
        {
            isDirty = true;
            curTaskStep += amount;
            if (curTaskStep > numTaskSteps)
            {
                // Only logs when the count passes the maximum. The count is not clamped, so the
                // percentage shown can go above 100.
                Debug.LogError("Oops: task went beyond the max # of steps");
            }
        }
    }

    public string LastAction { get { return lastAction; } }
    public string CurrentTask { get { return task; } }
    public Int64 CurrentTaskStep { get { return curTaskStep; } }
    public Int64 NumTaskSteps { get { return numTaskSteps; } }
    public bool IsDirty { get { return isDirty; } }
    public void ClearDirty() { isDirty = false; }

    public bool HasLoggedErrors()
    {
        return numErrors > 0;
    }

    // Derived classes should implement these (for lazy classes who don't need a worker
    // thread, they should just return false or do nothing.)

    public virtual bool IsStarted()
    {
        // Stays true once a thread has been created, even after the thread has finished.
        return (workThread != null);
    } 

    public virtual void StartThread()
    {
    }

    public virtual bool IsThreadDone()
    {
        // A task that never started a thread counts as done, so polling it does not block.
        return (workThread == null || !workThread.IsAlive);
    }

    public virtual void DoPostThreadWork()
    {
    }

    public virtual bool IsAbortable()
    {
        return false;
    }

    public virtual void Abort()
    {
    }

    public string GetErrorMessages() { return errorMsgs; }
}



public class WorkTask_DownloadManifest : WorkTask
{
    public LauncherManifest manifest;

    string baseUrl;
    string outputDir;
    public bool success;
    string orgManifestChecksum;
    public string manifestChecksum;

    public WorkTask_DownloadManifest(string baseUrl, string outputDir, string orgManifestChecksum)
    {
        manifest = null;
        this.baseUrl = baseUrl;
        this.outputDir = outputDir;
        this.orgManifestChecksum = orgManifestChecksum;
    }

    public override void StartThread()
    {
        workThread = new Thread(this.DoWork);
        workThread.Start();
    }

    private void DoWork()
    {
        // The checksum comes back through an out parameter. The caller stores it only when no
        // error was logged, so the same files are skipped on the next run.
        manifest = LauncherManifestTools.DownloadManifestJson(baseUrl + "Manifest.json", this, out manifestChecksum);
        if (manifest != null)
        {
            // The same checksum as the last fully handled manifest means the local files already
            // match it, so deleting old files and downloading are skipped.
            if (manifestChecksum == orgManifestChecksum)
            {
                // Quit early-- we don't need to download anything (but we still need our
                // manifest to be returned to our parent)
                success = true;
            }
            else if (LauncherManifestTools.RemoveDeadLocalFiles(outputDir, manifest, this))
            {
                // Downloading runs only after removing dead files has succeeded, so a failed
                // cleanup leaves success false.
                if (LauncherManifestTools.DownloadAll(manifest.Content, baseUrl, outputDir, this))
                {
                    success = true;
                }
            }
        }
    }

    public override void DoPostThreadWork()
    {
    }

    public override bool IsAbortable()
    {
        return true;
    }

    public override void Abort()
    {
        // Thread.Abort throws inside DoWork wherever it happens to be, which can leave a partly
        // written file behind.
        workThread.Abort();
    }
}
