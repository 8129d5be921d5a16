using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using TubeLoader;
using Xunit;

public class TubeLoaderTests
{
    static string NewDir()
    {
        return Directory.CreateTempSubdirectory("tubeout").FullName;
    }

    [Fact]
    public void ScanFindsLinksInEveryFormOnce()
    {
        // The page repeats scanWatch01 as a short link, so six clips in first-seen order shows
        // that a duplicate is counted once.
        string[] ids = { "scanWatch01", "scanEmbed01", "scanShort01", "scanJSONw01", "scanJSONe01", "scanJSONs01" };
        foreach (string id in ids) TestSite.Clip(id, "Scan " + id, "5_320x240");
        // The JSON part escapes slashes as \/, so the scan must find links with either plain or
        // escaped slashes.
        string url = TestSite.Page("scan.html", "<a href=\"http://www.youtube.com/watch?v=scanWatch01\">"
            + " www.youtube.com/v/scanEmbed01 http://youtu.be/scanShort01 http://youtu.be/scanWatch01"
            + " {\"a\":\"http:\\/\\/www.youtube.com\\/watch?v=scanJSONw01\",\"b\":\"www.youtube.com\\/v\\/scanJSONe01\","
            + "\"c\":\"http:\\/\\/youtu.be\\/scanJSONs01\"} and the end of the page");

        TubeClips clips = new TubeClips(url);

        Assert.Equal(6, clips.Count);
        // Spaces in titles become underscores and .flv is appended, e.g. "Scan scanWatch01" gives
        // Scan_scanWatch01.flv.
        Assert.Equal(ids.Select(id => "Scan_" + id + ".flv"), clips.Clips.Select(c => c.Title));
    }

    [Fact]
    public void ScanTakesAnIdInTheAddressAloneAndNothingFromOtherSchemes()
    {
        string body = "www.youtube.com/v/addrBody01 and www.youtube.com/v/addrBody02 and more";
        string url = TestSite.Page("addr.html", body);
        // The body holds two links, yet a youtu.be address inside the page address is expected to
        // yield one clip.
        Assert.Equal(1, new TubeClips(url + "?from=http://youtu.be/addrShort01").Count);

        string file = Path.Combine(NewDir(), "page.html");
        File.WriteAllText(file, body);
        // The same body read through a file: address is expected to give no clips at all.
        Assert.Equal(0, new TubeClips("file://" + file).Count);
    }

    [Fact]
    public void ScanReadsAPageOverHttps()
    {
        TestSite.Clip("secureClip1", "Secure clip", "5_320x240");
        X509Certificate2 cert;
        // Exported to PFX and reloaded so the certificate carries its private key for the server
        // handshake.
        using (RSA rsa = RSA.Create(2048))
            cert = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
        // The check passes for this certificate alone, matched by its hash; the callback is global
        // and stays set after the test.
        ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c.GetCertHashString() == cert.GetCertHashString();
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A one-shot HTTPS server: it takes one connection, reads the request without parsing it
        // and answers with a fixed body.
        Task.Run(() =>
        {
            using SslStream ssl = new SslStream(listener.AcceptTcpClient().GetStream());
            ssl.AuthenticateAsServer(cert);
            ssl.Read(new byte[4096]);
            ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 31\r\nConnection: close\r\n\r\nhttp://youtu.be/secureClip1 end"));
        });

        Assert.Equal(1, new TubeClips("https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/").Count);
    }

    [Fact]
    public void LookupGivesTitleFormatsAndAddressesInStep()
    {
        // The asserts show ':', '/' and '?' turned into '-' and spaces into '_', and formats
        // listed in ordinal file-name order, so 34 comes before 5.
        TestSite.Clip("lookupClip1", "Look: up/clip?", "34_640x360", "5_320x240");

        Clip clip = new Clip("lookupClip1");

        Assert.Null(clip.Error());
        Assert.Equal("Look-_up-clip-.flv", clip.Title);
        Assert.Equal(new[] { "34/640x360", "5/320x240" }, clip.Formats());
        Assert.Equal(new[] { "34|http://www.youtube.com/videoplayback?id=lookupClip1&itag=34",
            "5|http://www.youtube.com/videoplayback?id=lookupClip1&itag=5" }, clip.Urls());
    }

    [Fact]
    public void LookupOfAClipWithoutEmbeddingReadsTheWatchPage()
    {
        string dir = TestSite.Clip("watchClip01", "Watch page clip", "34_640x360", "5_320x240");
        // An empty noembed file makes get_video_info fail with code 150, so the details can only
        // come from the watch page.
        File.WriteAllText(Path.Combine(dir, "noembed"), "");

        Clip clip = new Clip("watchClip01");

        Assert.Null(clip.Error());
        Assert.Equal("Watch_page_clip.flv", clip.Title);
        Assert.Equal(new[] { "34/640x360", "5/320x240" }, clip.Formats());
        // Addresses from the watch page carry no "itag|" prefix.
        Assert.Equal("http://www.youtube.com/videoplayback?id=watchClip01&itag=34", clip.Urls()[0]);
        Assert.Equal(2, clip.Urls().Length);
    }

    [Fact]
    public void DownloadFetchesTheChosenQualityWholeWithProgress()
    {
        string src = TestSite.Clip("downClip001", "Download clip", "34_640x360", "5_320x240");
        Clip clip = new Clip("downClip001");
        Events events = new Events(clip);
        string dir = NewDir();

        // Asking for 320x240 must fetch the itag 5 file rather than the first-listed 34, as the
        // byte comparison checks.
        clip.Download(dir, "", "320x240");

        Assert.True(events.Completed.WaitOne(10000));
        byte[] expected = File.ReadAllBytes(Path.Combine(src, "5_320x240.flv"));
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "Download_clip.flv")));
        Assert.Equal(expected.Length, events.Progress.First().Total);
        DownloadArgs last = events.Progress.Last();
        Assert.Equal(100, last.Percent);
        Assert.Equal(expected.Length, last.DownloadProgress);
    }

    [Fact]
    public void PauseHoldsUntilResumeAndStopEndsWithoutCompletion()
    {
        TestSite.Clip("pauseClip01", "Pause clip", "5_320x240");
        TestSite.Clip("stopClip001", "Stop clip", "5_320x240");
        Clip paused = new Clip("pauseClip01");
        // Pauses inside the first progress event; the file is 19000 bytes, 10000 plus 1000 per
        // character of "5_320x240".
        Events events = new Events(paused, paused.Pause);

        paused.Download(NewDir(), "", "");

        // This wait must time out: while paused, the transfer neither completes nor raises more
        // progress.
        Assert.False(events.Completed.WaitOne(1000));
        Assert.Single(events.Progress);
        paused.Resume();
        Assert.True(events.Completed.WaitOne(10000));

        Clip stopped = new Clip("stopClip001");
        events = new Events(stopped, stopped.StopDownloading);
        stopped.Download(NewDir(), "", "");
        Assert.False(events.Completed.WaitOne(1000));
        Assert.Single(events.Progress);
    }

    [Fact]
    public void FailedLookupsAndTransfersRaiseOnDownloadFailed()
    {
        TubeClips clips = new TubeClips(TestSite.Page("missing.html", "http://youtu.be/missingClip and more"));
        Assert.Equal(1, clips.Count);
        Assert.Equal(1, clips.CountErr);
        Events events = new Events(clips.Clips[0]);
        clips.Clips[0].Download(NewDir(), "", "");
        // WaitOne(0) does not wait, so the failure must already be raised by the time Download
        // returns.
        Assert.True(events.Failed.WaitOne(0));

        string src = TestSite.Clip("goneClip001", "Gone clip", "5_320x240");
        Clip gone = new Clip("goneClip001");
        // Deleting the file after the lookup makes videoplayback answer 404, so the transfer
        // itself fails.
        File.Delete(Path.Combine(src, "5_320x240.flv"));
        events = new Events(gone);
        gone.Download(NewDir(), "", "");
        Assert.True(events.Failed.WaitOne(10000));
        Assert.False(events.Completed.WaitOne(0));
    }

    [Fact]
    public void StartDownloadsTheClipsOfAPage()
    {
        string src = TestSite.Clip("startClip01", "Start clip", "5_320x240");
        string url = TestSite.Page("start.html", "<a href=\"http://youtu.be/startClip01\">a clip</a>");
        string dir = NewDir();
        // With empty input, ReadLine returns null at once and the command thread ends instead of
        // waiting on the runner's input.
        System.Console.SetIn(new StringReader(""));

        Program.Main(new[] { url, dir });

        Assert.Equal(File.ReadAllBytes(Path.Combine(src, "5_320x240.flv")), File.ReadAllBytes(Path.Combine(dir, "Start_clip.flv")));
    }
}
