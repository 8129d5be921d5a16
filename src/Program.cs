/*
 * Scans the page named by the first argument for clips, prints each clip's title with either its
 * error or its formats, then downloads the clips one after another into the folder with the
 * quality passed through. A background thread reads commands from standard input and applies them
 * to the clip held in Current. Main blocks on Done until that clip completes, fails or is stopped,
 * and only then moves on to the next clip.
 */
using System;
using System.Threading;

namespace TubeLoader
{
    /// <summary>
    /// TubeLoader &lt;page address&gt; [folder] [quality]: finds the clips of a page and downloads
    /// them one after another, each under its title. A line typed while a clip downloads pauses it
    /// (p), resumes it (r) or stops it (s).
    /// </summary>
    internal class Program
    {
        static Clip Current;
        /// <summary>
        /// Auto-reset, so each Set releases one wait; the complete and failed handlers and the stop
        /// command all set it.
        /// </summary>
        static AutoResetEvent Done = new AutoResetEvent(false);

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: TubeLoader <page address> [folder] [quality]");
                return;
            }
            String Dir = args.Length > 1 ? args[1] : ".";
            String Qual = args.Length > 2 ? args[2] : "";

            TubeClips clips = new TubeClips(args[0]);
            Console.WriteLine("{0} clips found, {1} failed", clips.Count, clips.CountErr);
            foreach (Clip clip in clips.Clips)
                Console.WriteLine("{0}: {1}", clip.Title, clip.Error() ?? String.Join(" ", clip.Formats()));

            new Thread(ReadCommands) { IsBackground = true }.Start();
            foreach (Clip clip in clips.Clips)
            {
                clip.OnDownloadProgress += (s, e) => Console.WriteLine("{0}%  {1} of {2} bytes  {3} bytes/s", e.Percent, e.DownloadProgress, e.Total, e.DownloadSpeed);
                clip.OnDownloadComplete += (s, e) => { Console.WriteLine(clip.Title + " completed"); Done.Set(); };
                clip.OnDownloadFailed += (s, ex) => { Console.WriteLine(clip.Title + " failed: " + ex.Message); Done.Set(); };
                Current = clip;
                clip.Download(Dir, "", Qual);
                Done.WaitOne();
            }
            Current = null;
        }

        static void ReadCommands()
        {
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                // Copied once, so the null check and the command act on the same clip even if Main
                // moves Current on in between.
                Clip clip = Current;
                if (clip == null) continue;
                if (line == "p") clip.Pause();
                if (line == "r") clip.Resume();
                if (line == "s") { clip.StopDownloading(); Console.WriteLine(clip.Title + " stopped"); Done.Set(); }
            }
        }
    }
}
