/*
 * Builds and consumes a chunked file manifest. On the build side, ChunkDirectory walks a folder
 * tree and ChunkFile splits each file into fixed-size pieces. Each piece is gzipped to outDir as
 * name.NNNN.dat, with MD5 sums of both its raw and compressed forms. FindPreviousFileChunks
 * records where each chunk sat in an older build. On the client side, DownloadAll first runs
 * FindLocalChunks on every entry to mark chunks already present locally and total the compressed
 * bytes still needed, then calls DownloadFile per entry to rebuild each file from reused local
 * chunks and downloaded ones; RemoveDeadLocalFiles deletes local directories and files the
 * manifest does not name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public partial class LauncherManifestTools {

	public LauncherManifestTools()
	{
	}

	/// <summary>
	/// Statuses treated as worth retrying; the result is handed to logTo.Error alongside the
	/// message in each WebException handler below.
	/// </summary>
	private static bool IsRecoverableWebExceptionStatus(WebExceptionStatus status) {
		return status == WebExceptionStatus.ConnectionClosed
			|| status == WebExceptionStatus.KeepAliveFailure
			|| status == WebExceptionStatus.MessageLengthLimitExceeded
			|| status == WebExceptionStatus.NameResolutionFailure
			|| status == WebExceptionStatus.ProtocolError;
	}

	/// <summary>
	/// Resolves both paths to absolute form, so '..' segments are applied before the test, then
	/// requires path to start with dir plus one separator. For example, dir 'out/' and path
	/// 'out/../x.bin' give false. A path equal to dir itself also gives false, an empty dir means
	/// the current directory, and the comparison is ordinal, so case-sensitive.
	/// </summary>
	private static bool IsPathInsideDir(string dir, string path) {
		// Trailing separators are trimmed so exactly one is appended below, whether or not dir
		// ended with one.
		string fullDir = Path.GetFullPath (string.IsNullOrEmpty (dir) ? "." : dir).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string fullPath = Path.GetFullPath (path);
		return fullPath.StartsWith (fullDir + Path.DirectorySeparatorChar, StringComparison.Ordinal);
	}

	/// <summary>
	/// Reads inDir+filename in chunkSize pieces, hashes each piece's raw bytes, gzips it through
	/// LauncherUtils.Compress and records its starting offset. For example, a 2.5 MB file with
	/// chunkSize 1048576 yields chunks at offsets 0, 1048576 and 2097152, saved as .0000.dat to
	/// .0002.dat, with the last holding 524288 bytes. Paths are joined by plain concatenation, so
	/// directory arguments need a trailing separator. On any exception the error is logged and the
	/// chunks finished so far are returned.
	/// </summary>
	public static List<LauncherManifestChunk> ChunkFile(string inDir, string outDir, string filename, int chunkSize, WorkTaskLog logTo) {
		List<LauncherManifestChunk> chunkList = new List<LauncherManifestChunk> ();

		try {
			using (FileStream fileIn = File.OpenRead (inDir + filename)) {
				long curOffset = 0;
				// One buffer is reused for every chunk; only its first 'read' bytes are hashed and
				// compressed, so bytes left from an earlier, longer read never enter a short final
				// chunk.
				byte[] bytes = new byte[chunkSize];
				int read = 0;
				int curChunk = 0;
				do {
					read = fileIn.Read (bytes, 0, chunkSize);
					if (read > 0) {
						string checksum = string.Empty;
						using (MD5 md5 = MD5.Create ()) {
							checksum = BitConverter.ToString(md5.ComputeHash(bytes, 0, read)).Replace("-",string.Empty).ToLower();
						}
						// Chunk files mirror the source tree under outDir, hence the per-chunk
						// directory creation; the name pattern must match the URLs DownloadFileNew
						// and DownloadFile build from the chunk index.
						string curOutFilename = outDir + filename + "." + curChunk.ToString ("D4") + ".dat";
						Directory.CreateDirectory (Path.GetDirectoryName (curOutFilename));
						LauncherManifestChunk chunk = new LauncherManifestChunk ();
						chunk.Offset = curOffset;
						chunk.UncompressedSize = read;
						chunk.UncompressedChecksum = checksum;
						chunk.CompressedSize = LauncherUtils.Compress (curOutFilename, bytes, read);
						chunk.CompressedChecksum = LauncherUtils.Checksum (curOutFilename);
						logTo.Log ("Saved " + curOutFilename);
						chunkList.Add (chunk);
						// Offsets accumulate the bytes actually read, so each chunk's Offset is
						// where its data begins in the reassembled file.
						curOffset += read;
						curChunk++;
					}
				} while (read != 0);
			}
		}
		catch (Exception e) {
			logTo.Error ("Could not Chunk " + outDir + filename + ": " + e.Message, false);
		}

		return chunkList;
	}

	/// <summary>
	/// Maps each chunk of the current file to where the same bytes sit in an older copy at
	/// oldInDir+AssetName. Each position goes into PreviousChunkLocations under a key made of the
	/// old file's MD5 followed by its length in decimal. FindLocalChunks builds the same key from a
	/// client's local file, so a client holding that older version can reuse shifted data. Does
	/// nothing when the old file is missing or identical to the current one.
	/// </summary>
	public static void FindPreviousFileChunks(string curInDir, string oldInDir, LauncherManifestEntry entry, WorkTaskLog logTo) {
		if (!File.Exists (oldInDir + entry.AssetName)) {
			return;
		}

		if (!File.Exists (curInDir + entry.AssetName)) {
			logTo.Error ("WTF? While getting prev-version info for " + entry.AssetName + ", noticed there is no current file! Can't map it to previous versions if it doesn't exist.", false);
			return;
		}

		byte[] oldFileContents = File.ReadAllBytes (oldInDir + entry.AssetName);
		string oldFileChecksum = LauncherUtils.Checksum (oldFileContents);

		if (oldFileContents.Length == entry.UncompressedSize && oldFileChecksum == entry.Checksum)
			return; // No need to check, it's the same as the current version!

		using (MemoryStream fileOldMem = new MemoryStream (oldFileContents)) {
			using (FileStream fileIn = File.OpenRead (curInDir + entry.AssetName)) {

				// Each chunk's bytes are re-read from the current file at its Offset rather than
				// decompressed from its .dat file.
				for (int i = 0; i < entry.Chunks.Count; i++) {
					LauncherManifestChunk chunk = entry.Chunks [i];
					byte[] chunkBytes = new byte[chunk.UncompressedSize];

					fileIn.Seek (chunk.Offset, SeekOrigin.Begin);
					if (fileIn.Read (chunkBytes, 0, chunkBytes.Length) != chunkBytes.Length) {
						logTo.Error ("Error reading chunk of " + curInDir + entry.AssetName + "! Could not read entire " + entry.UncompressedSize + " bytes of chunk #" + i + "!", false);
						return;
					}

					const int searchRadius = 10485760; // 10 mb (in bytes)

					// Only a window around the chunk's own offset is searched: for a 1 MB chunk at
					// offset 20 MB the window runs from 10 MB to 31 MB, and Math.Max keeps the
					// start at 0 for chunks near the file start.
					long startIndex = Math.Max (0, chunk.Offset - searchRadius);
					long endIndex = chunk.Offset + chunk.UncompressedSize + searchRadius;

					// Gives the position of the first match in the old bytes, or -1 when the bytes
					// are not found within the window.
					long foundBytePos = LauncherUtils.FindBytesInFile (fileOldMem, chunkBytes, startIndex, endIndex);
					if (foundBytePos > -1) {
						// The key is the 32-character hash followed by the decimal length, e.g.
						// the hash then '5242880'; the lookup in FindLocalChunks must build it the
						// same way.
						chunk.PreviousChunkLocations.Add (oldFileChecksum + oldFileContents.Length.ToString (), foundBytePos);
						logTo.Log ("Found chunk #" + i + " of " + entry.AssetName + " in old version at location " + foundBytePos);
					}
				}

			}
		}
	}

	/// <summary>
	/// The starting directory doubles as the base whose length is stripped from every file path to
	/// form AssetName. With inDir 'build/', the file 'build/data/a.bin' becomes 'data/a.bin'.
	/// Entries are appended to the caller's ret list.
	/// </summary>
	public static void ChunkDirectory(string inDir,string inDir2, string outDir, int chunkSize, WorkTaskLog logTo, ref List<LauncherManifestEntry> ret) {
		ChunkDirectory (inDir, inDir2, inDir, outDir, chunkSize, logTo, ref ret);
	}

	/// <summary>
	/// Handles the files of one directory, then recurses into each subdirectory; baseInDir stays
	/// fixed through the recursion so every AssetName is relative to the top folder.
	/// </summary>
	private static void ChunkDirectory(string baseInDir,string baseInDir2, string inDir, string outDir, int chunkSize, WorkTaskLog logTo, ref List<LauncherManifestEntry> ret) {
		logTo.SetTaskName ("Chunking all files in " + inDir);
		string[] fileList = Directory.GetFiles (inDir);
		foreach (string curFile in fileList) {
			// These are substring tests on the full path, so a path containing these texts
			// anywhere, including in a directory name, is skipped.
			if (curFile.Contains ("Manifest.asset"))
				continue;
			if (curFile.Contains (".DS_Store"))
				continue;
			if (curFile.Contains (".meta"))
				continue;

			LauncherManifestEntry entry = new LauncherManifestEntry ();

			// Stripping by length assumes every listed path begins with baseInDir as given;
			// SanitizeDir swaps separators one for one, so the prefix length still matches in
			// recursive calls.
			entry.AssetName = curFile.Remove (0, baseInDir.Length);
			FileInfo fileInfo = new FileInfo (curFile);
			entry.UncompressedSize = fileInfo.Length;
			// Local last-write time, formatted down to ten-thousandths of a second.
			entry.Timestamp = fileInfo.LastWriteTime.ToString ("yyyyMMddHHmmssffff");
			// Whole-file MD5, later compared against local files by FindLocalChunks and
			// FindPreviousFileChunks.
			entry.Checksum = LauncherUtils.Checksum (curFile);

			// baseInDir + AssetName reconstructs curFile, and AssetName is reused for the chunk
			// file names under outDir.
			entry.Chunks = ChunkFile (baseInDir, outDir, entry.AssetName, chunkSize, logTo);
			foreach (LauncherManifestChunk chunk in entry.Chunks)
				entry.CompressedSize += chunk.CompressedSize;

			ret.Add (entry);
		}

		string[] dirList = Directory.GetDirectories (inDir);
		foreach (string curDir in dirList) {
			// Gives the subdirectory forward slashes and a trailing '/' before recursing, the form
			// its files' AssetNames then inherit.
			string curDirSan = LauncherUtils.SanitizeDir (curDir);
			ChunkDirectory (baseInDir, baseInDir2, curDirSan, outDir, chunkSize, logTo, ref ret);
		}
	}

	/// <summary>
	/// Downloads the manifest text through LauncherUtils' retrying call, returns its MD5 through
	/// manifestChecksum, parses it and loads a LauncherManifest. Returns null on a parse error or
	/// any exception. manifestChecksum stays empty unless the download succeeded, and it is still
	/// set when parsing then fails.
	/// </summary>
	public static LauncherManifest DownloadManifestJson(string manifestUrl, WorkTaskLog logTo, out string manifestChecksum) {
		manifestChecksum = string.Empty;
		try {
			WebClient webClient = new WebClient ();
			string manifestJson = LauncherUtils.DownloadString (webClient, manifestUrl);
			// The checksum is taken over the text encoded with Encoding.Default, not over the
			// bytes as received.
			manifestChecksum = LauncherUtils.Checksum (Encoding.Default.GetBytes (manifestJson));
			JSONParser parser = new JSONParser ();
			JSONData manifestData = parser.Parse (manifestJson);
			// A non-empty last error from the parser counts as failure even though Parse returned
			// a value.
			if (parser.GetLastError () != string.Empty) {
				logTo.Error ("Couldn't parse JSON! " + parser.GetLastError (), false);
				return null;
			}
			LauncherManifest manifest = new LauncherManifest ();
			manifest.Load (manifestData);

			return manifest;
		}
		catch (WebException e) {
			string errorText = string.Empty;
			if (e.InnerException != null)
				errorText += e.InnerException.Message;
			// The message joins the inner exception's text, when there is one, with the status
			// name, e.g. ' (status: Timeout)'.
			errorText += " (status: " + e.Status.ToString () + ")";

			logTo.Error ("Could not download " + manifestUrl + ": " + errorText, IsRecoverableWebExceptionStatus (e.Status));
			return null;
		}
		catch (Exception e) {
			logTo.Error ("Could not download " + manifestUrl + ": " + e.Message, false);
			return null;
		}
	}

	/// <summary>
	/// Writes a file from scratch. It downloads every chunk in index order, checks the MD5 of the
	/// compressed bytes against CompressedChecksum, then gunzips them onto the end of
	/// outDir+originalFilename. It stops at the first bad chunk, deletes the partial file and
	/// returns false; a size mismatch alone is only logged. DownloadFile uses it when no usable
	/// local data exists.
	/// </summary>
	public static bool DownloadFileNew(List<LauncherManifestChunk> chunkInfo, string chunksBaseUrl, string outDir, string originalFilename, WorkTaskLog logTo) {
		try {
			WebClient webClient = new WebClient ();
			bool hasSucceeded = true;
			string outFilename = outDir + originalFilename;
			// Names that resolve outside outDir, such as ones with '..' segments, are turned down
			// before anything is created.
			if (!IsPathInsideDir (outDir, outFilename)) {
				logTo.Error ("Could not download " + originalFilename + ": path is outside of " + outDir, false);
				return false;
			}
			Directory.CreateDirectory (Path.GetDirectoryName (outFilename));
			using (Stream fileOut = File.Create (outFilename)) {
				// hasSucceeded in the condition ends the loop right after the first failed chunk.
				for (int i = 0; i < chunkInfo.Count && hasSucceeded; i++) {
					LauncherManifestChunk chunk = chunkInfo [i];
					// Same pattern ChunkFile wrote: chunk 7 of 'data/a.bin' is
					// 'data/a.bin.0007.dat' under chunksBaseUrl, with spaces sent as %20.
					string chunkFileUrl = chunksBaseUrl + originalFilename + "." + i.ToString ("D4") + ".dat";
					byte[] chunkCompressedBytes = LauncherUtils.DownloadBytes (webClient, chunkFileUrl.Replace(" ","%20"));
					string chunkChecksum = LauncherUtils.Checksum (chunkCompressedBytes);
					if (chunkChecksum != chunk.CompressedChecksum) {
						logTo.Error ("Checksum invalid for " + chunkFileUrl, true);
						hasSucceeded = false;
					} else {
						if (chunkCompressedBytes.Length != chunk.CompressedSize) 
							logTo.Error ("Warning: downloaded chunk #" + i + " is " + chunkCompressedBytes.Length + ", expected " + chunk.CompressedSize, false);
						// Progress advances by the manifest's compressed size, the same unit
						// DownloadAll uses for its byte total.
						logTo.IncTaskStep (chunk.CompressedSize);
						LauncherUtils.Decompress (chunkCompressedBytes, fileOut);
						logTo.Log ("Downloaded " + chunkFileUrl);
					}
				}
			}
			if (!hasSucceeded)
				File.Delete (outFilename);
			return hasSucceeded;
		} catch (WebException e) {
			string errorText = string.Empty;
			if (e.InnerException != null)
				errorText += e.InnerException.Message;
			errorText += " (status: " + e.Status.ToString () + ")";

			logTo.Error ("Could not download " + originalFilename + ": " + errorText, IsRecoverableWebExceptionStatus (e.Status));
			return false;
		} catch (Exception e) {
			logTo.Error ("Could not download " + originalFilename + ": " + e.Message, false);
			return false;
		}
	}

	// sets manifestEntry.isFullyAvailableLocally correctly
	// returns total number of bytes left to download (regardless of which chunks are reused from other files) for this file
	public static long FindLocalChunks(LauncherManifestEntry manifestEntry, string chunksBaseUrl, string outDir, WorkTaskLog logTo) {
		// Starts by assuming every chunk must be downloaded (LocalChunkOffset -1) and totals their
		// compressed sizes, then subtracts each chunk verified locally. With compressed sizes 400,
		// 300 and 200 and only the second found, it returns 600. A whole-file match returns 0 and
		// sets isFullyAvailableLocally; any error returns -1, which makes DownloadAll stop.
		long totalCountOfChunkBytesToDlInThisFile = 0; // this will be modified and reduced by the bit below if some of the chunks are already there

		// default values
		foreach (LauncherManifestChunk chunk in manifestEntry.Chunks) {
			chunk.LocalChunkOffset = -1;
			totalCountOfChunkBytesToDlInThisFile += chunk.CompressedSize;
		}

		string localFilePath = outDir + manifestEntry.AssetName;

		try {
			// A path outside outDir counts as an error (-1), not as a missing file.
			if (!IsPathInsideDir (outDir, localFilePath)) {
				logTo.Error ("Could not read local file '" + localFilePath + "': path is outside of " + outDir, false);
				return -1;
			}
		} catch (Exception e) {
			logTo.Error ("Could not read local file '" + localFilePath + "' for up to date chunks: " + e.Message, false);
			return -1;
		}

		if (!File.Exists (localFilePath))
			return totalCountOfChunkBytesToDlInThisFile; // no existing file at all

		try {
			long localFileSize = new FileInfo (localFilePath).Length;
			string localFileCheck = LauncherUtils.Checksum (localFilePath);
			// A match on both MD5 and length marks every chunk as present at its own offset, so
			// DownloadFile returns at once.
			if (localFileCheck == manifestEntry.Checksum && localFileSize == manifestEntry.UncompressedSize) {
				logTo.Log ("File " + localFilePath + " is already downloaded correctly! " + localFileSize + " bytes and checksum " + localFileCheck);
				foreach (LauncherManifestChunk chunk in manifestEntry.Chunks) {
					chunk.LocalChunkOffset = chunk.Offset;
				}
				manifestEntry.isFullyAvailableLocally = true;
				return 0;
			}

			logTo.Log ("File " + localFilePath + " is not 100% downloaded correctly...");
			using (Stream fileIn = File.OpenRead (localFilePath)) {
				byte[] buffer = new byte[0];
				for (int i = 0; i < manifestEntry.Chunks.Count; i++) {
					LauncherManifestChunk chunk = manifestEntry.Chunks [i];
					// A chunk is looked for at its own offset unless FindPreviousFileChunks
					// recorded where it sat in an older file whose MD5 and length equal this local
					// file's; the key is the local MD5 followed by the decimal size.
					long expectedLocalFileChunkLocation = chunk.Offset;
					if (chunk.PreviousChunkLocations.Count > 0 && chunk.PreviousChunkLocations.ContainsKey(localFileCheck + localFileSize.ToString())) {
						expectedLocalFileChunkLocation = chunk.PreviousChunkLocations [localFileCheck + localFileSize.ToString ()];
					}

					// Chunks that would run past the local file's end cannot be present and keep
					// -1.
					if (expectedLocalFileChunkLocation + chunk.UncompressedSize > localFileSize) {
						// can't find/read this data in the local file because it's past the end of the file!
						continue;
					} else {
						// hmm, let's try to see whether the local file contains this data...
						fileIn.Seek (expectedLocalFileChunkLocation, SeekOrigin.Begin);
						// The buffer only grows and is reused across chunks; only its first
						// UncompressedSize bytes are read and hashed.
						if (buffer.Length < chunk.UncompressedSize)
							buffer = new byte[chunk.UncompressedSize];
						int amtRead = fileIn.Read (buffer, 0, chunk.UncompressedSize);
						if (amtRead == chunk.UncompressedSize) {
							string checksum = LauncherUtils.Checksum (buffer, 0, chunk.UncompressedSize);
							// Only a matching raw MD5 records the local offset; DownloadFile
							// copies from there and checks the MD5 again.
							if (checksum == chunk.UncompressedChecksum) {
								chunk.LocalChunkOffset = expectedLocalFileChunkLocation;
								totalCountOfChunkBytesToDlInThisFile -= chunk.CompressedSize;
							}
						}
					}
				}
			}
		} catch (Exception e) {
			logTo.Error ("Could not read local file '" + localFilePath + "' for up to date chunks: " + e.Message, false);
			return -1;
		}

		return totalCountOfChunkBytesToDlInThisFile;
	}

	// puts the file that DownloadFile moved out of the way back in place of the half-built one
	private static void PutBackOriginal(string localFilePath, string localFileTempPath) {
		// Acts only when the moved-aside copy exists; the half-built file is deleted first because
		// File.Move will not overwrite an existing file.
		if (File.Exists (localFileTempPath)) {
			File.Delete (localFilePath);
			File.Move (localFileTempPath, localFilePath);
		}
	}

	/// <summary>
	/// Rebuilds one manifest file, reusing local chunks and downloading the rest. FindLocalChunks
	/// must have run first, since LocalChunkOffset and isFullyAvailableLocally come from it. With
	/// no found chunk or no local file it hands off to DownloadFileNew. Otherwise the old file
	/// moves to a .TMP name and the new file is written chunk by chunk from that copy and from
	/// downloads. The copy is then deleted on success or moved back on failure.
	/// </summary>
	public static bool DownloadFile(LauncherManifestEntry manifestEntry, string chunksBaseUrl, string outDir, WorkTaskLog logTo) {
		if (manifestEntry.isFullyAvailableLocally)
			return true;

		// figure out how much we can reuse locally, and how much we need to dl
		int canReuse = 0;
		// foundChunks counts chunks found anywhere in the local file; this count alone decides
		// between a rebuild and a fresh download.
		int foundChunks = 0;
		foreach (LauncherManifestChunk chunk in manifestEntry.Chunks) {
			if (chunk.LocalChunkOffset == chunk.Offset) {
				canReuse++;
			}

			if (chunk.LocalChunkOffset >= 0) {
				foundChunks++;
			}
		}

		string localFilePath = outDir + manifestEntry.AssetName;
		try {
			if (!IsPathInsideDir (outDir, localFilePath)) {
				logTo.Error ("Could not download " + manifestEntry.AssetName + ": path is outside of " + outDir, false);
				return false;
			}
		} catch (Exception e) {
			logTo.Error ("Could not download " + manifestEntry.AssetName + ": " + e.Message, false);
			return false;
		}
		if (foundChunks == 0 || !File.Exists (localFilePath))
			return DownloadFileNew (manifestEntry.Chunks, chunksBaseUrl, outDir, manifestEntry.AssetName, logTo);

		// The old file keeps its data under this name while the new one is written, so reused
		// chunks can be copied out of it and a failure can restore it.
		string localFileTempPath = localFilePath + ".TMP";
		try {
			WebClient webClient = new WebClient ();
			bool hasSucceeded = true;

			// first move our old file out of the way, so we can preserve unchecksummed data while recreating the full file
			if (File.Exists (localFileTempPath))
				File.Delete (localFileTempPath);
			// File.Move fails when its target exists, hence the removal of a leftover .TMP just
			// above; after the move localFilePath is gone, as FileMode.CreateNew below requires.
			File.Move (localFilePath, localFileTempPath);

			using (Stream fileOldSource = File.OpenRead (localFileTempPath)) {
				using (Stream fileNewDest = File.Open (localFilePath, FileMode.CreateNew)) {
					byte[] buffer = new byte[0];
					// Chunks are written strictly in index order, so the new file's layout follows
					// chunk Offsets whether the data comes from the old copy or from a download.
					for (int i = 0; i < manifestEntry.Chunks.Count && hasSucceeded; i++) {
						LauncherManifestChunk chunk = manifestEntry.Chunks [i];

						if (chunk.LocalChunkOffset >= 0) {
							// save time and reuse a chunk of the older file
							fileOldSource.Seek (chunk.LocalChunkOffset, SeekOrigin.Begin);
							if (buffer.Length < chunk.UncompressedSize)
								buffer = new byte[chunk.UncompressedSize];
							int amtRead = fileOldSource.Read (buffer, 0, chunk.UncompressedSize);
							// A short read or a changed MD5 fails the whole rebuild, since the
							// copy no longer holds what FindLocalChunks verified.
							if (amtRead < chunk.UncompressedSize) {
								logTo.Error ("Borked when reading local file " + localFileTempPath, false);
								hasSucceeded = false;
							} else {
								string checksum = LauncherUtils.Checksum (buffer, 0, chunk.UncompressedSize);
								if (checksum == chunk.UncompressedChecksum) {
									fileNewDest.Write (buffer, 0, chunk.UncompressedSize);
									logTo.Log ("Reused existing chunk #" + i + " of " + localFilePath);
								} else {
									logTo.Error ("Checksum invalid for chunk #" + i + " of local file " + localFileTempPath, false);
									hasSucceeded = false;
								}
							}
						} else {
							// Same chunk URL pattern as DownloadFileNew.
							string chunkFileUrl = chunksBaseUrl + manifestEntry.AssetName + "." + i.ToString ("D4") + ".dat";
							byte[] chunkCompressedBytes = LauncherUtils.DownloadBytes (webClient, chunkFileUrl.Replace(" ","%20"));
							string chunkChecksum = LauncherUtils.Checksum (chunkCompressedBytes);
							if (chunkChecksum != chunk.CompressedChecksum) {
								logTo.Error ("Checksum invalid for " + chunkFileUrl, true);
								hasSucceeded = false;
							} else {
								if (chunkCompressedBytes.Length != chunk.CompressedSize) 
									logTo.Error ("Bad data? Downloaded chunk #" + i + " is " + chunkCompressedBytes.Length + ", expected " + chunk.CompressedSize, false);
								logTo.IncTaskStep (chunk.CompressedSize);
								LauncherUtils.Decompress (chunkCompressedBytes, fileNewDest);

								logTo.Log ("Downloaded " + chunkFileUrl);
							}
						}
					}

					// SetLength trims or extends the written data to exactly UncompressedSize
					// bytes.
					fileNewDest.SetLength(manifestEntry.UncompressedSize);
				}
			}

			// Failure restores the old file; success discards the moved-aside copy.
			if (!hasSucceeded) {
				PutBackOriginal (localFilePath, localFileTempPath);
			} else {
				File.Delete(localFileTempPath);
			}
			return hasSucceeded;
		}
		catch (WebException e) {
			string errorText = string.Empty;
			if (e.InnerException != null)
				errorText += e.InnerException.Message;
			errorText += " (status: " + e.Status.ToString () + ")";

			logTo.Error ("Could not download " + manifestEntry.AssetName + ": " + errorText, IsRecoverableWebExceptionStatus (e.Status));
			// Each error path after the move restores the original, so a failed attempt leaves the
			// earlier data in place for the next try.
			PutBackOriginal (localFilePath, localFileTempPath);
			return false;
		}
		catch (Exception e) {
			logTo.Error ("Could not download " + manifestEntry.AssetName + ": " + e.Message, false);
			PutBackOriginal (localFilePath, localFileTempPath);
			return false;
		}
	}

	/// <summary>
	/// Runs in two passes. The first calls FindLocalChunks on every entry, counting progress in
	/// files and stopping on any -1. The second calls DownloadFile on each entry, counting progress
	/// in compressed bytes. Returns true at once when nothing needs downloading, and false as soon
	/// as one file cannot be fetched.
	/// </summary>
	public static bool DownloadAll(List<LauncherManifestEntry> entries, string chunksBaseUrl, string outDir, WorkTaskLog logTo) {
		logTo.SetTaskName ("Finding files that need downloading");
		logTo.SetTaskStepSize (entries.Count);
		long totalBytesToDownload = 0;
		int totalDownloadFiles = 0;
		foreach (LauncherManifestEntry entry in entries) {
			long amt = FindLocalChunks (entry, chunksBaseUrl, outDir, logTo);
			if (amt < 0) // error?
				return false;
			totalBytesToDownload += amt;
			if (!entry.isFullyAvailableLocally)
				totalDownloadFiles++;
			logTo.IncTaskStep (1);
		}

		// A file can need rebuilding even when all its chunks are local (zero bytes to fetch), so
		// both counts must be zero to skip the second pass.
		if (totalBytesToDownload == 0 && totalDownloadFiles == 0)
			return true; // everything's up to date!

		logTo.SetTaskStepSize (totalBytesToDownload);
		foreach (LauncherManifestEntry entry in entries) {
			logTo.SetTaskName ("Downloading " + totalDownloadFiles + " file" + (totalDownloadFiles == 1 ? string.Empty : "s") + " in " + LauncherUtils.GetFileSizeDescription (totalBytesToDownload));

			int attempts = 0;
			bool success = false;
			// Each file gets at most five attempts. An error the log reports as recoverable is
			// cleared and retried, while any other failure sets attempts to 1000 to leave the loop
			// at once. The number in the retry message is the attempt that just failed, so the
			// fifth failure logs the give-up error.
			while (++attempts <= 5 && !success) {
				if (DownloadFile (entry, chunksBaseUrl, outDir, logTo)) {
					success = true;
				} else {
					if (logTo.IsLastErrorRecoverable ()) {
						logTo.ClearRecoverableError ();
						logTo.SetTaskName ("Retrying download of " + entry.AssetName + " (attempt #" + attempts + ")");
						if (attempts == 5)
							logTo.Error ("Could not download " + entry.AssetName + "; giving up after 5 attempts. Please try again in a few minutes.", false);
					} else {
						attempts = 1000;
					}
				}
			}

			if (!success)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Reports whether any directory under rootdir is not used by the manifest, deleting nothing; a
	/// missing rootdir or a listing error gives false.
	/// </summary>
	public static bool DoLocalDirectoriesNeedToBeRemoved(string rootdir, LauncherManifest manifest, WorkTaskLog logTo) {
		string[] dirList = null;
		try {
			dirList = Directory.GetDirectories(rootdir, "*", SearchOption.AllDirectories);
		} catch (DirectoryNotFoundException) {
			return false;
		} catch (Exception e) {
			logTo.Error ("Could not remove dead local files. Iterating directories of " + rootdir + " failed: " + e.Message, false);
			return false;
		}
				
		foreach (string curDir in dirList) {
			// Turns the full path into a '/'-separated relative name with a trailing '/', e.g.
			// rootdir 'game/' and 'game/data\sub' give 'data/sub/'; this assumes listed paths
			// begin with rootdir exactly as passed.
			string localDir = curDir.Remove(0,rootdir.Length) + "/";
			localDir = localDir.Replace('\\', '/');

			if (!manifest.IsDirUsed (localDir)) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Deletes every directory whose relative name IsDirUsed rejects, then every file with no
	/// manifest entry, and returns false at the first deletion that throws. A missing rootdir
	/// counts as success.
	/// </summary>
	public static bool RemoveDeadLocalFiles(string rootdir, LauncherManifest manifest, WorkTaskLog logTo) {
		string[] dirList = null;
		try {
			dirList = Directory.GetDirectories(rootdir, "*", SearchOption.AllDirectories);
		} catch (DirectoryNotFoundException) {
			return true;
		} catch (Exception e) {
			logTo.Error ("Could not remove dead local files. Iterating directories of " + rootdir + " failed: " + e.Message, false);
			return false;
		}
				
		foreach (string curDir in dirList) {
			string localDir = curDir.Remove(0,rootdir.Length) + "/";
			localDir = localDir.Replace('\\', '/');

			if (!manifest.IsDirUsed (localDir)) {
				logTo.Log ("!!! Entire directory " + curDir + " must go because " + localDir + " is not a used asset dir");
				try {
					// A listed subdirectory that went with its already deleted parent throws
					// DirectoryNotFoundException here, which is ignored.
					Directory.Delete(curDir, true);
				}
				catch (DirectoryNotFoundException) {
				}
				catch (Exception e) {
					logTo.Error ("Could not remove dead local directory " + curDir + " - " + e.Message, false);
					return false;
				}
			}
		}

		string[] fileList = null;
		try {
			// Files are listed only after the directory pass, so files inside removed directories
			// are not visited again.
			fileList = Directory.GetFiles(rootdir, "*", SearchOption.AllDirectories);
		} catch (Exception e) {
			logTo.Error ("Could not remove dead local files. Iterating files of " + rootdir + " failed: " + e.Message, false);
			return false;
		}

		foreach (string curFile in fileList) {
			// Relative file names use '/' and no trailing slash, the form looked up in the
			// manifest.
			string localFile = curFile.Remove(0,rootdir.Length).Replace('\\', '/');

			if (manifest.GetEntry (localFile) == null) {
				logTo.Log ("File " + curFile + " must go (no manifest entry for " + localFile + ")");
				try {
					File.Delete(curFile);
				}
				catch (Exception e) {
					logTo.Error ("Could not remove dead local file " + curFile + " - " + e.Message, false);
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Returns the first index in haystack where needle[start..end], end inclusive, appears, or -1,
	/// comparing byte by byte at every position; start 0 and end 9 make a 10-byte needle.
	/// </summary>
	private static int findMatch(byte[] needle, int start, int end, byte[] haystack) {
		
		int actualLenOfNeedleInBytes = end - start + 1;
		
		if (haystack.Length < actualLenOfNeedleInBytes)
			return -1;
		
		// The last candidate index leaves room for the whole needle, so the inner loop stays
		// inside haystack.
		for (int i = 0; i <= haystack.Length - actualLenOfNeedleInBytes; i ++) {
			bool possibleMatch = true;
			for (int j = i; j < i + actualLenOfNeedleInBytes; j ++)
			{
				if (needle[start + j - i]!= haystack[j])
				{
					possibleMatch = false;
					break;
				}
			}
			if (possibleMatch)
			{
				return i;
			}
		}
		
		return -1;
	}

	/// <summary>
	/// Compares two files in memory. It cuts file1 into 10485760-byte blocks, the last possibly
	/// shorter, and looks for each block anywhere in file2 with findMatch. Each match is logged,
	/// with a '!!' prefix when the block sits at a different offset. At the end it logs the total
	/// bytes matched and the elapsed milliseconds.
	/// </summary>
	public static void doTheTestThing(string file1, string file2, WorkTaskLog logTo, ref bool pleaseShutDown) {
		
		DateTime startTime = DateTime.Now;
		int totalCountInBytes = 0;
		int totalCountInBlocks = 0;
		
		byte[] fileData = File.ReadAllBytes(file1);
		byte[] checkData = File.ReadAllBytes(file2);
		
		logTo.Log ("Comparing " + file1 + "(" + fileData.Length + " bytes) to " + file2 + "(" + checkData.Length + " bytes)");
		
		int blockSize = 10485760;
		
		for (int i = 0; i < fileData.Length; i+=blockSize) {
			
			// Checked once per block; being a ref parameter, pleaseShutDown reads the caller's
			// variable itself, not a copy.
			if (pleaseShutDown) {
				DateTime curTime = DateTime.Now;
				logTo.Log ("Aborting test! Found " + totalCountInBytes + " bytes' worth of matching blocks so far, and took " + (curTime-startTime).TotalMilliseconds + " ms");
				return;
			}
			
			int startIndex = i;
			int endIndex = startIndex + blockSize - 1;
			if (endIndex >= fileData.Length)
				endIndex = fileData.Length - 1;
			
			int findRet = LauncherManifestTools.findMatch(fileData,startIndex,endIndex,checkData);
			if (findRet != -1) {
				if (findRet == startIndex) {
					logTo.Log ("Found range from " + startIndex + " to " + endIndex + " at offset " + findRet);
				} else {
					logTo.Log ("!! Found range from " + startIndex + " to " + endIndex + " at offset " + findRet);
				}
				
				totalCountInBytes += endIndex - startIndex + 1;
				totalCountInBlocks ++;
			}
		}
		
		DateTime endTime = DateTime.Now;
		logTo.Log ("Found " + totalCountInBytes + " bytes' worth of blocks (" + totalCountInBlocks + ") in " + file1 + " that are also in " + file2 + ". Took " + (endTime-startTime).TotalMilliseconds + " ms");
	}
}
