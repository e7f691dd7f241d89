/*
 * Downloads a URL as text on a background thread started by the constructor; callers poll isDone,
 * which each path sets last, before reading text, error and isError.
 */
using System.Net;
using System.Threading;

public class WWWDownloader {
	private string url;
	private WebClient webClient;
	private Thread thread;
	public bool isDone;
	public bool isError;
	public string text;
	public string error;
	
	public WWWDownloader(string url) {
		this.url = url;
		webClient = new WebClient ();
		thread = new Thread (new ThreadStart (DoDownload));
		thread.Start ();
	}
	
	private void DoDownload() {
		// A null or empty URL finishes at once with an error instead of a request.
		if (url == null || url == string.Empty) {
			text = string.Empty;
			error = "No URL to download";
			isError = true;
			isDone = true;
			return;
		}
		try {
			text = LauncherUtils.DownloadString(webClient,url);
			error = string.Empty;
			isError = false;
		} catch (WebException e) {
			text = string.Empty;
			error = e.Message;
			isError = true;
		}
		
		isDone = true;
	}
}
