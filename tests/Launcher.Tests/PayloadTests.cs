/*
 * Tests the build tool that splits a game build into gzip chunk files listed in a JSON manifest.
 * They also test the manifest's JSON writer and parser and two byte-search helpers. The payload
 * test writes an old and a new build to new folders and runs the tool with the new build, output
 * folder and old build as its three arguments. It then checks each chunk file against the
 * manifest, reading it back through the same parser. The other tests call the JSON and search code
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Xunit;

// Building a payload and comparing two files.
public class PayloadTests
{
    /// <summary>
    /// The same seed gives the same bytes within a run, and different seeds give data the tests
    /// treat as unrelated.
    /// </summary>
    public static byte[] Bytes(int seed, int length)
    {
        byte[] bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public static byte[] Join(byte[] first, byte[] second)
    {
        byte[] joined = new byte[first.Length + second.Length];
        first.CopyTo(joined, 0);
        second.CopyTo(joined, first.Length);
        return joined;
    }

    public static LauncherManifest Load(string file)
    {
        LauncherManifest manifest = new LauncherManifest();
        manifest.Load(new JSONParser().Parse(File.ReadAllText(file)));
        return manifest;
    }

    /// <summary>
    /// The new build is 100 fresh bytes followed by the whole old build, 1,500,100 bytes in all.
    /// With 1 MiB chunks it splits into chunk 0 at offset 0 of 1,048,576 bytes and chunk 1 at
    /// offset 1,048,576 of 451,524 bytes.
    /// </summary>
    [Fact]
    public void BuildPayloadChunksABuildAndFindsItsChunksInThePreviousBuild()
    {
        string old = Site.NewFolder(), build = Site.NewFolder(), output = Site.NewFolder();
        byte[] oldGame = Bytes(1, 1500000);
        byte[] game = Join(Bytes(2, 100), oldGame);
        Directory.CreateDirectory(old + "/Data");
        Directory.CreateDirectory(build + "/Data");
        File.WriteAllBytes(old + "/Data/game.bin", oldGame);
        File.WriteAllBytes(build + "/Data/game.bin", game);

        Assert.Equal(0, BuildPayload.Main(new[] { build, output, old }));

        LauncherManifest manifest = Load(output + "/Manifest.json");
        // The datestamp is local time in yyyyMMddHHmmss form and must fall within the five minutes
        // before this check.
        Assert.InRange(DateTime.ParseExact(manifest.Datestamp, "yyyyMMddHHmmss", null), DateTime.Now.AddMinutes(-5), DateTime.Now);
        LauncherManifestEntry entry = Assert.Single(manifest.Content);
        Assert.Equal("Data/game.bin", entry.AssetName);
        Assert.Equal(game.Length, entry.UncompressedSize);
        Assert.Equal(LauncherUtils.Checksum(game), entry.Checksum);
        Assert.Equal(2, entry.Chunks.Count);
        long compressed = 0;
        for (int i = 0; i < 2; i++)
        {
            LauncherManifestChunk chunk = entry.Chunks[i];
            Assert.Equal(i * 1024 * 1024, chunk.Offset);
            Assert.Equal(Math.Min(1024 * 1024, game.Length - chunk.Offset), chunk.UncompressedSize);
            Assert.Equal(LauncherUtils.Checksum(game, (int)chunk.Offset, chunk.UncompressedSize), chunk.UncompressedChecksum);
            // Chunk files sit at the asset's relative path with a four-digit index, such as
            // game.bin.0000.dat.
            string chunkFile = output + "/Data/game.bin." + i.ToString("D4") + ".dat";
            Assert.Equal(LauncherUtils.Checksum(chunkFile), chunk.CompressedChecksum);
            Assert.Equal(new FileInfo(chunkFile).Length, chunk.CompressedSize);
            using (MemoryStream unzipped = new MemoryStream())
            {
                // Unzipping the file and checksumming the result proves it holds exactly that
                // slice of the build.
                using (GZipStream gzip = new GZipStream(File.OpenRead(chunkFile), CompressionMode.Decompress)) gzip.CopyTo(unzipped);
                Assert.Equal(LauncherUtils.Checksum(unzipped.ToArray()), chunk.UncompressedChecksum);
            }
            compressed += chunk.CompressedSize;
        }
        Assert.Equal(compressed, entry.CompressedSize);
        // Chunk 0 starts with the 100 new bytes, so it occurs nowhere in the old build. Chunk 1 is
        // old data shifted by 100, so it is found in the old file at 1,048,576 - 100 = 1,048,476,
        // under a key made from the old file's checksum and length.
        Assert.Empty(entry.Chunks[0].PreviousChunkLocations);
        Assert.Equal(1024 * 1024 - 100, entry.Chunks[1].PreviousChunkLocations[LauncherUtils.Checksum(oldGame) + oldGame.Length]);
    }

    [Fact]
    public void ManifestAndJsonDataWriteWhatReadsBackTheSame()
    {
        string file = Site.NewFolder() + "/Manifest.json";
        // The tab, quotes, backslash and U+0001 must survive a write and read, and U+0001 must be
        // written escaped, not raw.
        LauncherManifest written = new LauncherManifest { Datestamp = "20261214", ManifestDescription = "Tab\there, \"quoted\"\u0001" };
        written.Content = new List<LauncherManifestEntry> { new LauncherManifestEntry { AssetName = "Data\\a \"b\".bin", Chunks = new List<LauncherManifestChunk>() } };
        written.Write(file);

        LauncherManifest read = Load(file);
        Assert.Equal(written.ManifestDescription, read.ManifestDescription);
        Assert.Equal(written.Content[0].AssetName, read.Content[0].AssetName);
        Assert.DoesNotContain("\u0001", File.ReadAllText(file));

        // Under de-DE the decimal separator is a comma, so this checks that numbers print with a
        // dot anyway. The culture is restored in finally so later tests are unaffected.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("[ 1.5 ]", new JSONParser().Parse("[1.5]").ToString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void JsonParserReadsSurrogatePairsAndExponentsAndRefusesBadNumbers()
    {
        JSONParser parser = new JSONParser();
        // The escaped surrogate pair must decode to the same two UTF-16 units, and exponents of
        // either case must parse: 1e3 is 1000 and 2.5E-1 is 0.25.
        JSONData data = parser.Parse("[\"\\ud83d\\ude00\", 1e3, 2.5E-1]");
        Assert.Equal(string.Empty, parser.GetLastError());
        Assert.Equal("\ud83d\ude00", data.Get(0).AsString());
        Assert.Equal(1000, data.Get(1).AsDouble());
        Assert.Equal(0.25, data.Get(2).AsDouble());

        // A lone minus is no number, so the parse yields the null value and a non-empty last
        // error.
        Assert.True(parser.Parse("{\"Offset\": -}").IsNull());
        Assert.NotEqual(string.Empty, parser.GetLastError());
    }

    /// <summary>
    /// A search that resumes after the byte where a partial match failed would miss these. In 1,1,2
    /// the first 1 starts a failed match for 1,2, yet the real match starts at index 1. Likewise
    /// 0,0,1 lies in 0,0,0,1 at index 1.
    /// </summary>
    [Fact]
    public void FindBytesInFileFindsAMatchThatBeginsInsideAPartialMatch()
    {
        Assert.Equal(1, LauncherUtils.FindBytesInFile(new MemoryStream(new byte[] { 1, 1, 2 }), new byte[] { 1, 2 }));
        Assert.Equal(1, LauncherUtils.FindBytesInFile(new MemoryStream(new byte[] { 0, 0, 0, 1 }), new byte[] { 0, 0, 1 }));
    }

    [Fact]
    public void TwoFilesAreComparedForSharedBlocks()
    {
        string dir = Site.NewFolder();
        byte[] shared = Bytes(3, 5000);
        File.WriteAllBytes(dir + "/a.bin", shared);
        File.WriteAllBytes(dir + "/b.bin", Join(Bytes(4, 300), shared));
        WorkTask log = new WorkTask();
        bool shutDown = false;

        LauncherManifestTools.doTheTestThing(dir + "/a.bin", dir + "/b.bin", log, ref shutDown);

        // b.bin is a.bin's 5000 bytes shifted by 300 new bytes, and all 5000 must still be
        // reported shared, in one block.
        Assert.StartsWith("Found 5000 bytes' worth of blocks (1) in " + dir + "/a.bin that are also in " + dir + "/b.bin.", log.LastAction);
    }
}
