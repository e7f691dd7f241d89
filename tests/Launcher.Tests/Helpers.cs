using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The launcher runs that the tests start are timed by what they print: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A user's machine and the game's web server: stubs/site's files and a payload of stubs/game in a
// folder of the test's own, reached by file:// URLs, and a home folder for the launcher's settings.
public class Site
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string Dir = NewFolder();
    public readonly string Home = NewFolder();
    public string Games { get { return Home + "/games"; } }
    public string Payload { get { return Dir + "/v1/launcherpayloads/MacPlayer.app"; } }
    public string AssetsUrl { get { return "file://" + Dir + "/v#/launcherpayloads/__PLATFORM__/"; } }

    public Site()
    {
        Directory.CreateDirectory(Games);
        foreach (string file in Directory.GetFiles(Repo + "/stubs/site", "*.txt"))
            File.Copy(file, Dir + "/" + Path.GetFileName(file));
        Assert.False(BuildPayload.Build(Repo + "/stubs/game", Payload, null, 1024 * 1024).HasLoggedErrors());
    }

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string FindRepo(string dir)
    {
        return Directory.Exists(dir + "/stubs/site") ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    public void Write(string name, string text)
    {
        File.WriteAllText(Dir + "/" + name, text);
    }

    public LauncherRun Start(params string[] args)
    {
        return StartOn(null, args);
    }

    // platform: the RuntimePlatform that the stand-in player reports, null for LinuxPlayer.
    public LauncherRun StartOn(string platform, params string[] args)
    {
        string[] urls = { "-newsurl", "file://" + Dir + "/welcome.txt", "-launcherversionurl", "file://" + Dir + "/launcherversion.txt",
            "-fileversionurl", "file://" + Dir + "/fileversion.txt", "-assetsurldir", AssetsUrl };
        string[] all = new string[urls.Length + args.Length];
        urls.CopyTo(all, 0);
        args.CopyTo(all, urls.Length);
        return new LauncherRun(Home, platform, all);
    }

    public static bool IsExecutable(string file)
    {
        Process test = Process.Start("test", "-x " + file);
        test.WaitForExit();
        return test.ExitCode == 0;
    }
}

// example/LauncherScene started as a child process: its screen read from standard output, lines
// typed at its standard input.
public class LauncherRun : IDisposable
{
    readonly Process process = new Process();
    readonly StringBuilder output = new StringBuilder();
    readonly StringBuilder log = new StringBuilder();
    int seen;

    public LauncherRun(string home, string platform, string[] args)
    {
        process.StartInfo.FileName = "mono";
        process.StartInfo.Arguments = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherScene.exe") + " \"" + string.Join("\" \"", args) + "\"";
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.EnvironmentVariables["HOME"] = home;
        process.StartInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (platform != null) process.StartInfo.EnvironmentVariables["UNITY_PLATFORM"] = platform;
        process.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
        process.ErrorDataReceived += (sender, e) => { lock (log) log.Append(e.Data).Append('\n'); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Screen
    {
        get { lock (output) return output.ToString(); }
    }

    // Waits until the text stands in what the launcher printed after the last text waited for.
    public void WaitFor(string text)
    {
        for (int waited = 0; waited < 30000; waited += 20)
        {
            int at = Screen.IndexOf(text, seen, StringComparison.Ordinal);
            if (at >= 0)
            {
                seen = at + text.Length;
                return;
            }
            Thread.Sleep(20);
        }
        Assert.Fail("Not shown: " + text + "\nScreen:\n" + Screen.Substring(seen) + "\nLog:\n" + log);
    }

    public void Type(params string[] lines)
    {
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public void Interrupt()
    {
        Process.Start("kill", "-INT " + process.Id).WaitForExit();
    }

    public void Exited()
    {
        Assert.True(process.WaitForExit(30000), "Still running. Screen:\n" + Screen + "\nLog:\n" + log);
        process.WaitForExit();
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
    }
}

// A web server on 127.0.0.1 for a site's folder: a missing file is a 404, and a request for a chunk
// file waits until the server is disposed.
public class SlowServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly ManualResetEvent release = new ManualResetEvent(false);
    public readonly string Url;

    public SlowServer(string dir)
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Serve(context, dir + context.Request.Url.AbsolutePath));
                }
            }
            catch (HttpListenerException)
            {
                // closed by Dispose
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(HttpListenerContext context, string file)
    {
        if (file.EndsWith(".dat")) release.WaitOne(60000);
        try
        {
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (Exception)
        {
            // the launcher that asked is gone, or the server was disposed
        }
    }

    public void Dispose()
    {
        release.Set();
        listener.Close();
    }
}
