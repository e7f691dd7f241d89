/*
 * Tests the preferences store, which keeps typed values in LauncherPrefs.txt under the persistent
 * data path. It also tests the downloader, which fetches a URL's text on another thread; the test
 * polls isDone and then reads text, isError and error.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// Preferences in a text file, and a text downloaded on a thread.
public class PrefsAndDownloaderTests
{
    [Fact]
    public void PlayerPrefsExReadsAndSavesLauncherPrefsTxt()
    {
        // HOME changes before persistentDataPath is read, so the prefs file lands in this test's
        // new folder.
        Environment.SetEnvironmentVariable("HOME", Site.NewFolder());
        string file = UnityEngine.Application.persistentDataPath + "/LauncherPrefs.txt";
        // Each line holds a type letter, name and value split by tabs: s for string, i for int, f
        // for float.
        File.WriteAllText(file, "s\tName\tAda\ni\tRuns\t3\nf\tScale\t1.5\n");

        // Set and saved before anything was read: the values already in the file stay.
        PlayerPrefsEx.SetString("Name", "Grace");
        PlayerPrefsEx.Save();
        Assert.Equal("s\tName\tGrace\ni\tRuns\t3\nf\tScale\t1.5\n", File.ReadAllText(file));

        PlayerPrefsEx.SetInt("Runs", 4);
        Assert.Equal("Grace", PlayerPrefsEx.GetString("Name", "none"));
        Assert.Equal(4, PlayerPrefsEx.GetInt("Runs", 0));
        Assert.Equal(1.5f, PlayerPrefsEx.GetFloat("Scale", 0));
        Assert.Equal("none", PlayerPrefsEx.GetString("Missing", "none"));
    }

    static WWWDownloader Download(string url)
    {
        WWWDownloader download = new WWWDownloader(url);
        // Polls every 10 ms for at most 10,000 ms before the assert fails.
        for (int waited = 0; !download.isDone && waited < 10000; waited += 10) Thread.Sleep(10);
        Assert.True(download.isDone);
        return download;
    }

    [Fact]
    public void WWWDownloaderGetsATextOrTheError()
    {
        string dir = Site.NewFolder();
        File.WriteAllText(dir + "/news.txt", "Hello");

        WWWDownloader found = Download("file://" + dir + "/news.txt");
        Assert.Equal("Hello", found.text);
        Assert.False(found.isError);
        Assert.Equal(string.Empty, found.error);

        // A missing file gives an error naming it and an empty, not null, text.
        WWWDownloader missing = Download("file://" + dir + "/missing.txt");
        Assert.True(missing.isError);
        Assert.Equal(string.Empty, missing.text);
        Assert.Contains("missing.txt", missing.error);

        Assert.True(Download(string.Empty).isError);
    }
}
