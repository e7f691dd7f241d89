using System.IO;
using System.Threading;
using Xunit;

// Checking and downloading the files, as the launcher's download thread does it.
public class DownloadTests
{
    static WorkTask_DownloadManifest Run(string payload, string installDir)
    {
        // Site.NewFolder returns folders without a trailing slash, so one is added to both the URL
        // and the install folder here.
        WorkTask_DownloadManifest task = new WorkTask_DownloadManifest("file://" + payload + "/", installDir + "/", string.Empty);
        task.StartThread();
        while (!task.IsThreadDone()) Thread.Sleep(10);
        return task;
    }

    static WorkTask_DownloadManifest Download(string payload, string installDir)
    {
        WorkTask_DownloadManifest task = Run(payload, installDir);
        Assert.Null(task.GetErrorMessages());
        Assert.True(task.success);
        return task;
    }

    [Fact]
    public void FreshInstallGetsEveryFileAndRemovesFilesThatTheManifestDoesNotName()
    {
        string build = Site.NewFolder(), payload = Site.NewFolder(), install = Site.NewFolder();
        Directory.CreateDirectory(build + "/Data");
        File.WriteAllBytes(build + "/Data/big.bin", PayloadTests.Bytes(1, 5000));
        File.WriteAllBytes(build + "/small.bin", PayloadTests.Bytes(2, 10));
        Directory.CreateDirectory(install + "/Old");
        File.WriteAllText(install + "/Old/stale.txt", "from an older version");
        File.WriteAllText(install + "/stale.txt", "from an older version");
        // With a chunk size of 1024, the 5000-byte file spans several chunks and the 10-byte file
        // fits in one; no previous build is given, so every chunk must be downloaded.
        BuildPayload.Build(build, payload, null, 1024);

        WorkTask_DownloadManifest task = Download(payload, install);

        // The task records the checksum of the manifest bytes exactly as they were written.
        Assert.Equal(LauncherUtils.Checksum(File.ReadAllBytes(payload + "/Manifest.json")), task.manifestChecksum);
        Assert.Equal(File.ReadAllBytes(build + "/Data/big.bin"), File.ReadAllBytes(install + "/Data/big.bin"));
        Assert.Equal(File.ReadAllBytes(build + "/small.bin"), File.ReadAllBytes(install + "/small.bin"));
        // Files and folders the manifest does not name are removed, including a whole folder that
        // holds nothing but such files.
        Assert.False(File.Exists(install + "/stale.txt"));
        Assert.False(Directory.Exists(install + "/Old"));
    }

    [Fact]
    public void UpdateDownloadsOnlyChangedChunksAndReusesMovedOnes()
    {
        string old = Site.NewFolder(), build = Site.NewFolder(), payload = Site.NewFolder();
        byte[] oldGame = PayloadTests.Bytes(1, 3000), same = PayloadTests.Bytes(2, 2000);
        File.WriteAllBytes(old + "/game.bin", oldGame);
        File.WriteAllBytes(old + "/same.bin", same);
        // The new game.bin is 3100 bytes: 100 new bytes, then the old 3000. With 1024-byte chunks,
        // only chunk 0 holds new bytes, and chunks 1 to 3 match the old file from byte 924 onward,
        // off the old file's own chunk boundaries.
        File.WriteAllBytes(build + "/game.bin", PayloadTests.Join(PayloadTests.Bytes(3, 100), oldGame));
        File.WriteAllBytes(build + "/same.bin", same);
        BuildPayload.Build(build, payload, old, 1024);
        // Only the changed first chunk can be downloaded: the others must come from the installed build.
        foreach (string chunk in Directory.GetFiles(payload, "*.dat"))
        {
            if (!chunk.EndsWith("game.bin.0000.dat")) File.Delete(chunk);
        }

        // The download targets the old build folder itself, so the installed game.bin is both the
        // source of the reused chunks and the file being replaced.
        Download(payload, old);

        Assert.Equal(File.ReadAllBytes(build + "/game.bin"), File.ReadAllBytes(old + "/game.bin"));
        Assert.Equal(same, File.ReadAllBytes(old + "/same.bin"));
        Assert.False(File.Exists(old + "/game.bin.TMP"));
    }

    [Fact]
    public void AFailedRebuildKeepsTheInstalledFile()
    {
        string old = Site.NewFolder(), build = Site.NewFolder(), payload = Site.NewFolder();
        byte[] oldGame = PayloadTests.Bytes(1, 3000);
        File.WriteAllBytes(old + "/game.bin", oldGame);
        File.WriteAllBytes(build + "/game.bin", PayloadTests.Join(PayloadTests.Bytes(3, 100), oldGame));
        BuildPayload.Build(build, payload, old, 1024);
        // Removing the one chunk that has to be downloaded makes the update fail, and the
        // installed game.bin must stay as it was.
        File.Delete(payload + "/game.bin.0000.dat");

        Assert.False(Run(payload, old).success);
        Assert.Equal(oldGame, File.ReadAllBytes(old + "/game.bin"));
        Assert.False(File.Exists(old + "/game.bin.TMP"));

        // The installed file changed after its chunks were found: a reused chunk no longer matches.
        LauncherManifestEntry entry = PayloadTests.Load(payload + "/Manifest.json").GetEntry("game.bin");
        WorkTask log = new WorkTask();
        LauncherManifestTools.FindLocalChunks(entry, "file://" + payload + "/", old + "/", log);
        // Chunk 0 begins with the 100 new bytes, so reading it from offset 0 of the installed file
        // gives the wrong content, and DownloadFile must fail without changing game.bin.
        entry.Chunks[0].LocalChunkOffset = 0;
        Assert.False(LauncherManifestTools.DownloadFile(entry, "file://" + payload + "/", old + "/", log));
        Assert.Equal(oldGame, File.ReadAllBytes(old + "/game.bin"));
    }

    [Fact]
    public void ShorterNewFileReplacesTheOldFileWhole()
    {
        string build = Site.NewFolder(), payload = Site.NewFolder(), install = Site.NewFolder();
        File.WriteAllBytes(build + "/game.bin", PayloadTests.Bytes(1, 3100));
        // The installed file is longer, 5000 bytes against 3100, so the result must also lose the
        // old bytes past the new length.
        File.WriteAllBytes(install + "/game.bin", PayloadTests.Bytes(2, 5000));
        BuildPayload.Build(build, payload, null, 1024);

        Download(payload, install);

        Assert.Equal(File.ReadAllBytes(build + "/game.bin"), File.ReadAllBytes(install + "/game.bin"));
    }

    [Fact]
    public void WrongChunkIsAnErrorAndOnlyAGoodRunIsRemembered()
    {
        Site site = new Site();
        string chunk = site.Payload + "/Contents/Data.txt.0000.dat";
        byte[] good = File.ReadAllBytes(chunk);
        // The replacement has the chunk's exact length, so only a check of its content can reject
        // it.
        File.WriteAllBytes(chunk, PayloadTests.Bytes(1, good.Length));
        using (LauncherRun run = site.Start("-saveto", site.Games))
        {
            run.WaitFor("Could not download Contents/Data.txt; giving up after 5 attempts.");
        }
        File.WriteAllBytes(chunk, good);
        using (LauncherRun run = site.Start("-saveto", site.Games))
        {
            run.WaitFor("All done!");
        }
        // The third run must report done without restoring the deleted file: after the good second
        // run, the files are not checked again.
        File.Delete(site.Games + "/MacPlayer.app/Contents/Data.txt");
        using (LauncherRun run = site.Start("-saveto", site.Games))
        {
            run.WaitFor("All done!");
            Assert.False(File.Exists(site.Games + "/MacPlayer.app/Contents/Data.txt"));
        }
    }

    [Fact]
    public void MissingManifestOnTheServerIsDoneWithErrors()
    {
        Site site = new Site();
        File.Delete(site.Payload + "/Manifest.json");
        using (SlowServer server = new SlowServer(site.Dir))
        using (LauncherRun run = site.Start("-saveto", site.Games, "-assetsurldir", server.Url + "v#/launcherpayloads/__PLATFORM__/"))
        {
            run.WaitFor("Done, but there were errors. Try restarting the launcher.");
        }
    }
}
