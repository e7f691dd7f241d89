/*
 * Supplies the stateless helpers the chunking and download code relies on. MD5 sums all come in
 * one lowercase hex form, so every checksum compares as a plain string. Chunk files use gzip,
 * WebClient calls retry certain network failures, and the rest search streams and format paths and
 * sizes.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

public class LauncherUtils {
	public LauncherUtils ()
	{
	}

	/// <summary>
	/// Each overload returns 32 lowercase hex digits with no dashes, so sums of equal bytes match
	/// whether taken from a file, an array or a range.
	/// </summary>
	public static string Checksum(string filename) {
		using (FileStream fs = File.OpenRead (filename)) {
			using (MD5 md5 = MD5.Create ()) {
				return BitConverter.ToString (md5.ComputeHash (fs)).Replace ("-", string.Empty).ToLower ();
			}
		}
	}

	public static string Checksum(byte[] bytes) {
		using (MD5 md5 = MD5.Create ()) {
			return BitConverter.ToString (md5.ComputeHash (bytes)).Replace ("-", string.Empty).ToLower ();
		}
	}

	public static string Checksum(byte[] bytes,int offset,int length) {
		using (MD5 md5 = MD5.Create ()) {
			return BitConverter.ToString (md5.ComputeHash (bytes,offset,length)).Replace ("-", string.Empty).ToLower ();
		}
	}

	/// <summary>
	/// Gzips the first len bytes to outfilename and returns the file's size, read after the streams
	/// close so the gzip trailer is counted.
	/// </summary>
	public static int Compress(string outfilename, byte[] bytes, int len) {
		using (FileStream fileOut = File.Create (outfilename)) {
			using (GZipOutputStream zipStreamOut = new GZipOutputStream (fileOut)) {
				zipStreamOut.Write (bytes, 0, len);
			}
		}
		FileInfo fileInfo = new FileInfo (outfilename);
		return (int)fileInfo.Length;
	}

	/// <summary>
	/// Gunzips into writeTo in 1 MB reads; the loop ends when Read returns 0, after a zero-length
	/// write.
	/// </summary>
	public static void Decompress(byte[] bytes, Stream writeTo) {
		byte[] buffer = new byte[1024 * 1024];
		using (MemoryStream memStreamIn = new MemoryStream (bytes)) {
			using (GZipInputStream zipStreamIn = new GZipInputStream (memStreamIn)) {
				int amtRead = 0;
				do {
					amtRead = zipStreamIn.Read (buffer, 0, buffer.Length);
					writeTo.Write (buffer, 0, amtRead);
				} while (amtRead > 0);
			}
		}
	}

	/// <summary>
	/// Statuses after which DownloadBytes and DownloadString repeat the request.
	/// </summary>
	private static bool IsErrorPotentiallyTemporary(WebExceptionStatus status) {
		return status == WebExceptionStatus.ConnectFailure
			|| status == WebExceptionStatus.ConnectionClosed
			|| status == WebExceptionStatus.KeepAliveFailure
			|| status == WebExceptionStatus.NameResolutionFailure
			|| status == WebExceptionStatus.PipelineFailure
			|| status == WebExceptionStatus.ProtocolError
			|| status == WebExceptionStatus.ProxyNameResolutionFailure
			|| status == WebExceptionStatus.ReceiveFailure
			|| status == WebExceptionStatus.SecureChannelFailure
			|| status == WebExceptionStatus.SendFailure
			|| status == WebExceptionStatus.ServerProtocolViolation
			|| status == WebExceptionStatus.Success
			|| status == WebExceptionStatus.Timeout;
	}

	/// <summary>
	/// Repeats only the statuses listed above, up to four calls in all: numTries goes 3, 2, 1, 0
	/// across failures, and the fourth failure rethrows. Other exceptions pass straight through.
	/// </summary>
	public static byte[] DownloadBytes(WebClient webClient, string url) {
		int numTries = 3;

		for (;;) {
			try {
				return webClient.DownloadData(url);
			}
			catch (WebException e) {
				if (!IsErrorPotentiallyTemporary (e.Status))
					throw e;
				if (numTries-- <= 0)
					throw e;
			}
		}
	}

	public static string DownloadString(WebClient webClient, string url) {
		int numTries = 3;

		for (;;) {
			try {
				return webClient.DownloadString(url);
			}
			catch (WebException e) {
				if (!IsErrorPotentiallyTemporary (e.Status))
					throw e;
				if (numTries-- <= 0)
					throw e;
			}
		}
	}

	/// <summary>
	/// 500 bytes give '500 bytes' and 1536 give '1 kb'. For 1,887,437 bytes totalKb is 1843, whose
	/// remainder of 819 exceeds 512, so the text is '2 mb'. Kilobytes are truncated; megabytes
	/// round up only past half.
	/// </summary>
	public static string GetFileSizeDescription(long totalBytes) {
		string desc = "0 bytes";
		int totalKb = (int)(totalBytes / 1024);
		if (totalKb < 1024) {
			if (totalKb < 1)
				desc = totalBytes + " bytes";
			else
				desc = totalKb + " kb";
		} else {
			int totalMb = totalKb / 1024;
			if (totalKb % 1024 > 512)
				totalMb ++;

			desc = totalMb + " mb";
		}
		return desc;
	}

	/// <summary>
	/// Scans byte by byte from startOffset and returns the absolute stream position of the first
	/// full match, or -1. When a partial match breaks, the search restarts one byte after where
	/// that match began. The scan stops once the position reaches stopOffset, so the default of -1
	/// runs to the end of the stream.
	/// </summary>
	public static long FindBytesInFile(Stream fileToSearch, byte[] bytesToLookFor, long startOffset = 0, long stopOffset = -1) {
		if (fileToSearch == null || bytesToLookFor == null || bytesToLookFor.Length == 0)
			return -1;

		fileToSearch.Seek (startOffset, SeekOrigin.Begin);

		long retIdx = -1;
		int ret;
		int lookIdx = 0;

		long curStreamOffset = startOffset;
		do {
			ret = fileToSearch.ReadByte ();
			if (ret > -1) {
				byte b = (byte)ret;

				if (b == bytesToLookFor [lookIdx]) {
					if (lookIdx == 0)
						retIdx = curStreamOffset;
					lookIdx++;
					if (lookIdx == bytesToLookFor.Length)
						return retIdx;
				} else if (lookIdx > 0) {
					// go on from the byte after the one where the partial match began
					lookIdx = 0;
					curStreamOffset = retIdx;
					fileToSearch.Seek (retIdx + 1, SeekOrigin.Begin);
				}
			}

			curStreamOffset ++;
		} while (ret != -1 && (stopOffset == -1 || curStreamOffset < stopOffset));

		return -1;
	}

	/// <summary>
	/// Swaps backslashes for '/' and adds a trailing '/' when missing, e.g. 'a\b' becomes 'a/b/'.
	/// </summary>
	public static string SanitizeDir(string dir) {
		string ret = dir.Replace ("\\", "/");
		if (!ret.EndsWith ("/"))
			ret += "/";
		return ret;
	}
}
