/*
 * Turns a build folder into the launcher's payload. Main needs the build and output folders,
 * passes an optional third argument as the previous build and a chunk size of 1048576 bytes to
 * Build, and exits with 2 on missing arguments, 1 if anything was logged as an error, else 0.
 * Build sanitizes the folders and has LauncherManifestTools chunk the build into entries. With a
 * previous build, it then searches that build for each entry's chunks and writes Manifest.json
 * with a timestamp.
 */
using System;
using System.Collections.Generic;

// Cuts a game build into gzip chunks and writes the Manifest.json that the launcher downloads:
// BuildPayload.exe <build folder> <output folder> [<previous build folder>]
public static class BuildPayload
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: BuildPayload.exe <build folder> <output folder> [<previous build folder>]");
            return 2;
        }
        WorkTask log = Build(args[0], args[1], args.Length > 2 ? args[2] : null, 1024 * 1024);
        return log.HasLoggedErrors() ? 1 : 0;
    }

    public static WorkTask Build(string buildDir, string outputDir, string previousBuildDir, int chunkSize)
    {
        buildDir = LauncherUtils.SanitizeDir(buildDir);
        outputDir = LauncherUtils.SanitizeDir(outputDir);
        if (previousBuildDir != null) previousBuildDir = LauncherUtils.SanitizeDir(previousBuildDir);
        WorkTask log = new WorkTask();
        List<LauncherManifestEntry> entries = new List<LauncherManifestEntry>();
        // Entries are filled through the ref list, and the same log collects errors from this call
        // and from the search that follows; Main's exit code reads that log.
        LauncherManifestTools.ChunkDirectory(buildDir, previousBuildDir, outputDir, chunkSize, log, ref entries);
        if (previousBuildDir != null)
        {
            foreach (LauncherManifestEntry entry in entries)
                LauncherManifestTools.FindPreviousFileChunks(buildDir, previousBuildDir, entry, log);
        }
        LauncherManifest manifest = new LauncherManifest();
        // Fourteen digits from local time, year first down to the second.
        manifest.Datestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        manifest.Content = entries;
        manifest.Write(outputDir + "Manifest.json");
        // Errors do not stop the build: the manifest is still written, and the caller reads the
        // returned log to find them.
        return log;
    }
}
