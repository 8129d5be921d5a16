using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using TubeLoader;

/// <summary>
/// Starts the stand-in of stubs/VideoSite once, on a free loopback port and a folder of its own,
/// and makes it the proxy of every WebClient, but for loopback addresses.
/// </summary>
static class TestSite
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("tubesite").FullName;

    static TestSite()
    {
        WebApplication app = VideoSite.Site.Start(Folder, "http://127.0.0.1:0");
        WebRequest.DefaultWebProxy = new WebProxy(app.Urls.First(), true);
    }

    /// <summary>Writes a page of host pages.test and returns its address.</summary>
    public static string Page(string name, string body)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "pages.test"));
        File.WriteAllText(Path.Combine(Folder, "pages.test", name), body);
        return "http://pages.test/" + name;
    }

    /// <summary>Adds a clip with one file of random bytes per format, e.g. "5_320x240", and
    /// returns its folder.</summary>
    public static string Clip(string id, string title, params string[] formats)
    {
        string dir = Path.Combine(Folder, "clips", id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "title.txt"), title);
        foreach (string format in formats)
        {
            byte[] bytes = new byte[10000 + format.Length * 1000];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(dir, format + ".flv"), bytes);
        }
        return dir;
    }
}

/// <summary>Records what a clip's download raises; onFirst runs at the first progress event.</summary>
class Events
{
    public List<DownloadArgs> Progress = new List<DownloadArgs>();
    public ManualResetEvent Completed = new ManualResetEvent(false);
    public ManualResetEvent Failed = new ManualResetEvent(false);

    public Events(Clip clip, Action onFirst = null)
    {
        clip.OnDownloadProgress += (s, e) => { Progress.Add(e); if (Progress.Count == 1 && onFirst != null) onFirst(); };
        clip.OnDownloadComplete += (s, e) => Completed.Set();
        clip.OnDownloadFailed += (s, e) => Failed.Set();
    }
}
