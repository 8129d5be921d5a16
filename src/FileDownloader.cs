using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace TubeLoader
{
    /// <summary>
    /// Fetches every file in Files into LocalDirectory, block by block, on a thread of its own.
    /// Every event is raised on that thread with the downloader as sender.
    /// </summary>
    internal class FileDownloader
    {
        public delegate void FailEventHandler(Object sender, Exception ex);

        public class FileInfo
        {
            public String Name;
            public String Path;
        }

        public List<FileInfo> Files = new List<FileInfo>();
        public String LocalDirectory = "";
        public bool SupportsProgress;
        public long TotalSize;
        public long TotalProgress;

        public event EventHandler ProgressChanged;
        public event EventHandler Completed;
        public event FailEventHandler FileDownloadFailed;

        private ManualResetEvent running = new ManualResetEvent(true);
        private volatile bool stopped;

        public double TotalPercentage()
        {
            return TotalSize > 0 ? TotalProgress * 100d / TotalSize : 0;
        }

        public void Start()
        {
            stopped = false;
            running.Set();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Pause()
        {
            running.Reset();
        }

        public void Resume()
        {
            running.Set();
        }

        public void Stop()
        {
            stopped = true;
            running.Set();
        }

        /// <summary>
        /// Opens a file's address and adds its Content-Length to TotalSize.
        /// </summary>
        private Stream Open(FileInfo file)
        {
            WebClient wc = new WebClient();
            Stream input = wc.OpenRead(file.Path);
            TotalSize += Convert.ToInt64(wc.ResponseHeaders["Content-Length"]);
            return input;
        }

        private void Run()
        {
            TotalSize = 0;
            TotalProgress = 0;
            byte[] block = new byte[4096];
            try
            {
                // With SupportsProgress every address is opened first, so the sizes are known
                // before the first ProgressChanged.
                Stream[] inputs = new Stream[Files.Count];
                for (int i = 0; i < Files.Count && SupportsProgress; i++)
                    inputs[i] = Open(Files[i]);

                for (int i = 0; i < Files.Count; i++)
                {
                    using (Stream input = inputs[i] ?? Open(Files[i]))
                    using (FileStream output = File.Create(Path.Combine(LocalDirectory, Files[i].Name)))
                    {
                        int read;
                        while ((read = input.Read(block, 0, block.Length)) > 0)
                        {
                            output.Write(block, 0, read);
                            TotalProgress += read;
                            if (ProgressChanged != null) ProgressChanged(this, EventArgs.Empty);
                            // A pause holds the transfer here, between two blocks.
                            running.WaitOne();
                            if (stopped) return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (FileDownloadFailed != null) FileDownloadFailed(this, ex);
                return;
            }
            if (!stopped && Completed != null) Completed(this, EventArgs.Empty);
        }
    }
}
