// A stand-in for the Unity engine's WWW: downloads a URL's text on a background thread.
using System;
using System.Net;
using System.Threading;

namespace UnityEngine
{
    public class WWW
    {
        public readonly string url;
        public volatile bool isDone;
        public string error;
        public string text = string.Empty;

        public WWW(string url)
        {
            this.url = url;
            new Thread(Download) { IsBackground = true }.Start();
        }

        void Download()
        {
            try
            {
                text = new WebClient().DownloadString(url);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            isDone = true;
        }
    }
}
