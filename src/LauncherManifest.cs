/*
 * Holds a list of named assets, each split into chunks with sizes, checksums and offsets, and
 * moves that list to and from JSON. Load fills the manifest from a parsed JSONData tree, passing
 * each "Entries" item to LauncherManifestEntry.Load, which passes each "Chunks" item to
 * LauncherManifestChunk.Load. Write produces the same keys by hand as indented text, plus a
 * FormatVersion key that Load ignores. The launcher-only fields on entries and chunks are reset by
 * Load and are never written.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

[System.Serializable]
public class LauncherManifest {
	public string ManifestDescription;
	public string Datestamp;
	public List<LauncherManifestEntry> Content;

    /// <summary>
    /// Linear scan with exact string comparison; returns the first match, so a later entry with a
    /// duplicate name is never returned, and null when nothing matches.
    /// </summary>
    public LauncherManifestEntry GetEntry(string AssetName) {
        foreach (LauncherManifestEntry Entry in Content) {
            if (Entry.AssetName == AssetName) {
                return Entry;
            }
        }
        return null;
    }
    
    /// <summary>
    /// A plain prefix test with no separator check: with DirName "data", an asset named
    /// "database.bin" also counts as a use.
    /// </summary>
    public bool IsDirUsed(string DirName) {
        foreach (LauncherManifestEntry Entry in Content) {
            if (Entry.AssetName.StartsWith(DirName)) {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// The second argument false truncates any existing file. Entries and chunks after the first
    /// start with a leading comma, so no list ends in a trailing comma.
    /// </summary>
    public void Write(string filename) {
        using (StreamWriter sw = new StreamWriter(filename, false)) {
            sw.WriteLine("{");
            sw.WriteLine("  \"Datestamp\":\"" + Datestamp + "\",");
            sw.WriteLine("  \"FormatVersion\":1.1,");
            // JSONData quotes and escapes the text; the null fallback makes a missing description
            // print as "" instead of null.
            sw.WriteLine("  \"Description\":" + new JSONData(ManifestDescription ?? string.Empty) + ",");
            sw.WriteLine("  \"Entries\": [");
            bool first = true;
            foreach (var data in Content) {
                if (first) {
                    sw.WriteLine("    {");
                    first = false;
                }
                else {
                    sw.WriteLine("    ,{");
                }
                sw.WriteLine("      \"AssetName\":" + new JSONData(data.AssetName) + ",");
                sw.WriteLine("      \"UncompressedSize\":" + data.UncompressedSize + ",");
                sw.WriteLine("      \"CompressedSize\":" + data.CompressedSize + ",");
                // Timestamp and Checksum are placed between quotes as they are, without the
                // escaping applied to the description and asset name.
                sw.WriteLine("      \"Timestamp\":\"" + data.Timestamp + "\",");
                sw.WriteLine("      \"Checksum\":\"" + data.Checksum + "\",");
                sw.WriteLine("      \"Chunks\": [");
                bool firstchunk = true;
                foreach (var chunk in data.Chunks) {
                    if (firstchunk) {
                        sw.WriteLine("        {");
                        firstchunk = false;
                    }
                    else {
                        sw.WriteLine("        ,{");
                    }
                    
                    sw.WriteLine("          \"CompressedChecksum\":\"" + chunk.CompressedChecksum + "\",");
                    sw.WriteLine("          \"UncompressedChecksum\":\"" + chunk.UncompressedChecksum + "\",");
                    sw.WriteLine("          \"CompressedSize\":" + chunk.CompressedSize + ",");
                    sw.WriteLine("          \"UncompressedSize\":" + chunk.UncompressedSize + ",");
                    sw.WriteLine("          \"Offset\":" + chunk.Offset);
                    // The OldVersions object is left out entirely when empty, and Load then reads
                    // an absent key as an empty set.
                    if (chunk.PreviousChunkLocations.Count > 0) {
                        sw.WriteLine("          ,\"OldVersions\": {");
                        string[] OldFiles = new string[chunk.PreviousChunkLocations.Count];
                        chunk.PreviousChunkLocations.Keys.CopyTo(OldFiles, 0);
                        // Dictionary enumeration order is unspecified, so the keys are sorted to
                        // give the same output for the same content.
                        System.Array.Sort(OldFiles);
                        bool first_file = true;
                        foreach (string OldFile in OldFiles) {
                            sw.WriteLine("              " + (first_file?"":",") + "\"" + OldFile + "\": " + chunk.PreviousChunkLocations[OldFile]);
                            first_file = false;
                        }
                        sw.WriteLine("          }");
                    }
                    sw.WriteLine("        }");
                }
                sw.WriteLine("      ]");
                sw.WriteLine("    }");
            }
            sw.WriteLine("  ]");
            sw.WriteLine("}");
        }
    }

    /// <summary>
    /// Missing keys give empty strings, and a missing or non-array "Entries" has Count 0, so
    /// Content ends up empty rather than null.
    /// </summary>
    public void Load(JSONData data) {
        Datestamp = data.Get("Datestamp").AsString();
        ManifestDescription = data.Get("Description").AsString();

        Content = new List<LauncherManifestEntry>();   

        JSONData items = data.Get("Entries");
        for (int i = 0; i < items.Count(); i++)
        {
            var item = items.Get(i);
            var Entry = new LauncherManifestEntry ();
            Entry.Load (item);
            Content.Add (Entry);

        }
    }
}


[System.Serializable]
public class LauncherManifestChunk {
	public long Offset;
	public int UncompressedSize;
	public int CompressedSize;
	public string UncompressedChecksum;
	public string CompressedChecksum;
    public Dictionary<string, long> PreviousChunkLocations = new Dictionary<string, long> ();
    // Launcher's temporary variables
    public long LocalChunkOffset = -1;

    /// <summary>
    /// The parser stores every number as a double, so AsLong and AsInt truncate any fraction, e.g.
    /// 12.9 becomes 12.
    /// </summary>
    public void Load(JSONData data) {
        Offset =data.Get("Offset").AsLong();
        UncompressedSize = data.Get("UncompressedSize").AsInt();
        CompressedSize =data.Get("CompressedSize").AsInt();
        UncompressedChecksum = data.Get("UncompressedChecksum").AsString();
        CompressedChecksum = data.Get("CompressedChecksum").AsString();
        JSONData oldVersions = data.Get("OldVersions");
        // Keys are added to the existing dictionary, which is not cleared first, so calling Load
        // twice on one chunk keeps keys from the first call.
        foreach (string oldFile in oldVersions.Keys())
        {
            PreviousChunkLocations[oldFile] = oldVersions.Get(oldFile).AsLong();
        }
        // Restores the same -1 a new chunk starts with, since this value is not part of the JSON.
        LocalChunkOffset = -1;
    }
}

[System.Serializable]
public class LauncherManifestEntry {
	public string AssetName;
	public long UncompressedSize;
	public long CompressedSize;
	public string Timestamp;
	public string Checksum;
	public List<LauncherManifestChunk> Chunks;
	//Launcher's temporary variables
	public bool isFullyAvailableLocally;

    public void Load(JSONData data) {
        AssetName = data.Get("AssetName").AsString();
        UncompressedSize = data.Get("UncompressedSize").AsLong();
        CompressedSize = data.Get("CompressedSize").AsLong();
        Timestamp  = data.Get("Timestamp").AsString();
        Checksum = data.Get("Checksum").AsString();

        // Replaced on every load; a missing "Chunks" array leaves it empty, so Write can enumerate
        // it without a null check.
        Chunks = new List<LauncherManifestChunk> ();


        JSONData items = data.Get("Chunks");
        for (int i = 0; i < items.Count(); i++)
        {
            var item = items.Get(i);
            var chunk = new LauncherManifestChunk();
            chunk.Load(item);
            Chunks.Add(chunk);
        }


        // Cleared on load because this flag is not stored in the manifest file.
        isFullyAvailableLocally = false;


    }
}
