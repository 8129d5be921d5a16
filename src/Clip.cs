/*
 * Turns a video ID into a downloadable clip: the constructor fetches the video's info at once,
 * parses a list of stream URLs, a parallel list of format entries and a file-safe title, and wires
 * a FileDownloader. The downloader's progress, failure and completion events are re-raised through
 * the Clip's own public events with the Clip as sender. Download picks the URL whose format entry
 * contains the quality text, queues it and starts the downloader. Pause, Resume and
 * StopDownloading forward to the downloader, and a stopwatch is kept in step so that speed counts
 * only running time.
 */
using System;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Linq;


namespace TubeLoader
{
    public delegate void DownloadEventHandler(Object sender, DownloadArgs ex);

    public delegate void FailEventHandler(Object sender, Exception ex);

    internal class Clip
    {
        /// <summary>
        /// Stays empty until GetVideoParam sets it; the empty check there keeps a title taken from
        /// the watch page from being overwritten.
        /// </summary>
        public String Title = "";
        string ID;

        /// <summary>
        /// Null after a successful lookup; Download checks it before starting.
        /// </summary>
        public string Err;
        private string[] mUrls;
        private string[] mFormats;

        private string FmtMap;
        private string UrlMap;

        private FileDownloader Downloader;
        private long DownloadProgress;
        private Stopwatch speedTimer;

        /// <summary>
        /// Handlers are attached before the lookup. The lookup runs synchronously here, so
        /// constructing a Clip blocks on the network; its return value is discarded and only the
        /// fields it fills matter.
        /// </summary>
        public Clip(string newID)
        {
            ID = newID;
            Downloader = new FileDownloader();
            Downloader.ProgressChanged += new EventHandler(ClipDownloadProgress);
            Downloader.FileDownloadFailed += new FileDownloader.FailEventHandler(FailClipDownload);
            Downloader.Completed += new EventHandler(DownloadComplete);

            GetVideoParam(ID);
            speedTimer = new Stopwatch();
        }
        private event DownloadEventHandler DownloadProgressChanged;
        /// <summary>
        /// Public add and remove forward to the private event so that ClipDownloadProgress can
        /// invoke it with this Clip as sender.
        /// </summary>
        public event DownloadEventHandler OnDownloadProgress
        {
            add { DownloadProgressChanged += value; }
            remove { DownloadProgressChanged -= value; }
        }
        /// <summary>
        /// Speed is bytes so far times 1000 over elapsed milliseconds, e.g. 500000 bytes after 2000
        /// ms gives 250000 per second.
        /// </summary>
        void ClipDownloadProgress(object Sender, EventArgs e)
        {
            long elapsedTime = speedTimer.ElapsedMilliseconds;
            DownloadArgs args = new DownloadArgs();
            args.Percent = (int)((FileDownloader)Sender).TotalPercentage();
            args.DownloadSpeed = (int)(((FileDownloader)Sender).TotalProgress * 1000d / elapsedTime);
            args.Total = (int)((FileDownloader)Sender).TotalSize;
            args.DownloadProgress = (int)((FileDownloader)Sender).TotalProgress;
            args.Time = (int)elapsedTime;
            // Invoke on an event with no handlers throws, so a progress handler must be attached
            // before Download.
            DownloadProgressChanged.Invoke(this, args);
        }
    
        private event FailEventHandler FailProgress;
        public event FailEventHandler OnDownloadFailed
        {
            add { FailProgress += value; }
            remove { FailProgress -= value; }
        }
        void FailClipDownload(Object sender, Exception e)
        {
            // As with progress, a failure handler must be attached before a failure can be raised.
            FailProgress.Invoke(this, e);
        }
        
        private event EventHandler CompleteProgress;
        public event EventHandler OnDownloadComplete
        {
            add { CompleteProgress += value; }
            remove { CompleteProgress -= value; }
        }
        void DownloadComplete(Object sender, EventArgs e)
        {
            CompleteProgress.Invoke(this, e);
        }

        public string Error()
        {
            return Err;
        }
        public string[] Urls()
        {
            return mUrls;
        }
        public string[] Formats()
        {
            return mFormats;
        }

        /// <summary>
        /// Finds "&amp;Name=" and returns the unescaped text up to the next '&amp;', e.g.
        /// "a=1&amp;status=fail&amp;x=2" gives "fail". If the marker is missing but the input
        /// starts with the name, idx stays -1 and the substring starts at Name.Length+1, just past
        /// "Name=", so "status=ok&amp;..." gives "ok". Otherwise it returns "".
        /// </summary>
        private string GetInfoParam(string input, string ParamName)
        {
            string result = "";

            string searchStr = "&" + ParamName + "=";
            int idx = input.IndexOf(searchStr);
            if (idx == -1 && input.Substring(0, ParamName.Length) != ParamName) return result;
            return Uri.UnescapeDataString(input.Substring(idx + searchStr.Length).Split(new char[] { '&' })[0]);

        }
        /// <summary>
        /// Returns the first stream URL, or "Error" with Err set; Urls, Formats and Title are
        /// filled as side effects.
        /// </summary>
        public string GetVideoParam(string KeyID)
        {
            string result = "";
            string url = "http://www.youtube.com/get_video_info?video_id=" + KeyID;

            WebClient wc = new WebClient();
            try
            {
                string info1 = wc.DownloadString(url);

                string status = GetInfoParam(info1, "status");
                if (status == "fail")
                {
                    // The fallback page is built from the ID field, not KeyID; the constructor
                    // passes the same value for both.
                    url = "http://www.youtube.com/watch?v=" + ID;
                    info1 = wc.DownloadString(url);
                    // Element [1] is the text after the first title meta marker; the title then
                    // ends at the first "\">".
                    string titleStr = info1.Split(new string[] { "<meta name=\"title\" content=\"" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    Title = TranslateFileName(titleStr.Split(new string[] { "\">" }, StringSplitOptions.RemoveEmptyEntries)[0]) + ".flv";

                    // Keeps only the text between "flashvars=" and "allowscriptaccess=".
                    info1 = info1.Split(new string[] { "flashvars=" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    info1 = info1.Split(new string[] { "allowscriptaccess=" }, StringSplitOptions.RemoveEmptyEntries)[0];

                }
                // Decodes a fixed set of escapes with "%25" last, so "%252F" becomes "%2F" rather
                // than "/". The next line decodes "%25" once more, so "%2525" ends up as "%".
                info1 = info1.Replace("%2F", "/").Replace("%3F", "?").Replace("%3D", "=").Replace("%26", "&").Replace("%3A", ":").Replace("%3B", ";").Replace("%2C", ",").Replace("%25", "%");
                info1 = info1.Replace("%25", "%");

                // The lookup key becomes "&url_encoded_fmt_stream_map=url=", which matches where
                // the map's first entry begins with "url=" right after the key.
                UrlMap = GetInfoParam(info1, "url_encoded_fmt_stream_map=url");
                if (UrlMap == "")
                {
                    // Takes the text after the first key occurrence, drops its first character and
                    // cuts it at the first ';'.
                    UrlMap = info1.Split(new string[] { "url_encoded_fmt_stream_map=url" }, StringSplitOptions.RemoveEmptyEntries)[1].Substring(1);
                    UrlMap = UrlMap.Split(new char[] { ';' })[0];
                    mUrls = UrlMap.Split(new string[] { ",url=" }, StringSplitOptions.RemoveEmptyEntries);

                    FmtMap = GetInfoParam(info1, "fmt_list");
                    mFormats = FmtMap.Split(new char[] { ',' });
                    if (Title == "")
                    {
                        Title = TranslateFileName(GetInfoParam(info1, "title")) + ".flv";
                    }

                    // Cuts the first URL at the first "|" or "&quality" and decodes it again; only
                    // that entry is cleaned.
                    mUrls[0] = mUrls[0].Split(new string[] { "|", "&quality" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    mUrls[0] = mUrls[0].Replace("%2F", "/").Replace("%3F", "?").Replace("%3D", "=").Replace("%26", "&").Replace("%3A", ":").Replace("%3B", ";").Replace("%2C", ",").Replace("%25", "%");
                    return mUrls[0];
                }
                else
                {
                    mUrls = UrlMap.Split(new string[] { ",url=" }, StringSplitOptions.RemoveEmptyEntries);
                    FmtMap = GetInfoParam(info1, "fmt_list");
                    mFormats = FmtMap.Split(new char[] { ',' });
                    if (Title == "")
                    {
                        Title = TranslateFileName(GetInfoParam(info1, "title")) + ".flv";
                    }


                    // With several entries the result is the text after the first '|' in entry 0.
                    // An entry without '|' makes index [1] throw, which lands in the catch.
                    if (mUrls.GetLength(0) > 1)
                    {
                        result = mUrls[0].Split(new char[] { '|' })[1];
                    }
                    else
                    {
                        result = mUrls[0];
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup ends up here and yields the text "Error". Err holds
                // the failure's message.
                Err = ex.Message;
                return "Error";
            }
        }
        /// <summary>
        /// Swaps characters that file names reject, e.g. "a/b: c?" becomes "a-b-_c-". The name is
        /// then tested by creating that file in the temp directory.
        /// </summary>
        private string TranslateFileName(string FileName)
        {
            FileName = FileName.Replace('+', '-');
            FileName = FileName.Replace('\\', '-');
            FileName = FileName.Replace('/', '-');
            FileName = FileName.Replace('*', '-');
            FileName = FileName.Replace('?', '-');
            FileName = FileName.Replace("\"", "");
            FileName = FileName.Replace(" ", "_");
            FileName = FileName.Replace(":", "-");
            FileName = FileName.Replace("<", "(");
            FileName = FileName.Replace(">", ")");
            FileName = FileName.Replace("|", "-");



            #region Check for valid path name

            FileInfo fileInfo;
            try
            {
                String dir = System.IO.Path.GetTempPath();
                fileInfo = new FileInfo(dir + FileName);
                fileInfo.Create();

            }
            catch (Exception ex)
            {
                // If the check fails, a timestamp name is used instead. Its colons and slashes are
                // replaced so that it stays a valid file name.
                FileName = "YouTubeFile_" + DateTime.Now.ToString();
                FileName = FileName.Replace(":", "-");
                FileName = FileName.Replace("/", "-");
            }

            #endregion
            
            return FileName;
        }
        /// <summary>
        /// Always returns 0; the outcome is reported through the events.
        /// </summary>
        public int Download(string Dir,string File, string Qual) 
        {
            // A failed lookup raises the failure event with a blank exception and leaves the
            // downloader untouched.
            if (Err != null)
            {
                FailClipDownload(this, new Exception());
                return 0;
            }

            int q;
            bool found = false;
  
            if (File == "")
                File = Title;

            // The first format entry containing Qual as a substring wins; if none does, index 0 is
            // used. URLs and formats are paired by index.
            for (q = 0; q < Formats().Count<string>(); q++)
            {
                if (Formats()[q].IndexOf(Qual) != -1)
                {
                    found = true;
                    break;
                }
            }

            if (!found) q = 0;

            // Uses the text after the first '|'; with no '|', IndexOf gives -1 and the whole entry
            // is used.
            string DownURL = Urls()[q].Substring(Urls()[q].IndexOf('|') + 1);

                        
            Downloader.LocalDirectory = Dir;
            FileDownloader.FileInfo fInfo = new FileDownloader.FileInfo();

            fInfo.Name = File;
            fInfo.Path = DownURL;
            Downloader.Files.Add(fInfo);
            Downloader.SupportsProgress = true;
            // The stopwatch starts before the downloader, so elapsed time includes startup.
            speedTimer.Start();
            DownloadProgress = 0;
            Downloader.Start();
            return 0;
        }

        /// <summary>
        /// Stopping the stopwatch keeps paused time out of the speed figure.
        /// </summary>
        public void Pause()
        {
            Downloader.Pause();
            speedTimer.Stop();
        }
        public void Resume()
        {
            speedTimer.Start();
            DownloadProgress = Downloader.TotalProgress;
            Downloader.Resume();
        }
        public void StopDownloading()
        {
            Downloader.Stop();
        }

    }
}
