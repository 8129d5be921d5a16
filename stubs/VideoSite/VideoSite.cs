// A stand-in for the video site and the pages that link to it, for runs and tests without the
// internet. The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), so every
// request arrives with its full address and is answered by host and path from one folder:
//   <folder>/<host>/<path>     a plain page for any other address
//   <folder>/clips/<id>/       title.txt, one <itag>_<W>x<H>.flv per format, an empty noembed
// and on www.youtube.com get_video_info?video_id=ID, watch?v=ID and videoplayback?id=ID&itag=N.
// Usage: VideoSite <folder> [address to listen on, default http://127.0.0.1:5080]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VideoSite
{
    public static class Site
    {
        public static void Main(string[] args)
        {
            WebApplication app = Start(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080");
            Console.WriteLine("serving " + args[0] + " on " + app.Urls.First());
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts serving the folder on the address, which may have port 0; app.Urls then holds
        /// the port taken.
        /// </summary>
        public static WebApplication Start(string folder, string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.Urls.Add(url);
            app.Run(ctx => Answer(ctx, folder));
            app.StartAsync().Wait();
            return app;
        }

        /// <summary>
        /// Escapes a value so that the client's fixed decoding pass and its unescaping together
        /// give it back, with no bare '&amp;' in between.
        /// </summary>
        static string Enc(string s)
        {
            return Uri.EscapeDataString(s).Replace("%", "%25");
        }

        static Task Answer(HttpContext ctx, string folder)
        {
            HttpRequest req = ctx.Request;
            HttpResponse res = ctx.Response;
            string path = req.Path.Value.TrimStart('/');
            string key = path == "get_video_info" ? "video_id" : path == "watch" ? "v" : path == "videoplayback" ? "id" : null;
            if (req.Host.Host == "www.youtube.com" && key != null)
            {
                string id = req.Query[key].ToString();
                string dir = Path.Combine(folder, "clips", id);
                bool held = id.Length == 11 && File.Exists(Path.Combine(dir, "title.txt"));
                bool noembed = held && File.Exists(Path.Combine(dir, "noembed"));
                if (path == "get_video_info" && (!held || noembed))
                    return res.WriteAsync("status=fail&errorcode=" + (held ? "150" : "100") + "&reason="
                        + Enc(held ? "Embedding disabled by request." : "This video does not exist."));
                if (!held) return NotFound(res);

                string title = File.ReadAllText(Path.Combine(dir, "title.txt")).Trim();
                string[] names = Directory.GetFiles(dir, "*.flv").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray();
                string fmtList = string.Join(",", names.Select(n => n.Replace('_', '/')));
                Func<string, string> address = n => "http://www.youtube.com/videoplayback?id=" + id + "&itag=" + n.Split('_')[0];

                if (path == "get_video_info")
                    return res.WriteAsync("status=ok&title=" + Enc(title) + "&fmt_list=" + Enc(fmtList)
                        + "&url_encoded_fmt_stream_map=url%3D" + Enc(string.Join(",url=", names.Select(n => n.Split('_')[0] + "|" + address(n)))));
                if (path == "watch")
                    return res.WriteAsync("<html><head><meta name=\"title\" content=\"" + WebUtility.HtmlEncode(title) + "\"></head><body>\n"
                        + "<embed src=\"http://s.ytimg.com/player.swf\" type=\"application/x-shockwave-flash\" flashvars=fmt_list="
                        + Uri.EscapeDataString(fmtList) + "&amp;url_encoded_fmt_stream_map=url%3D"
                        + Uri.EscapeDataString(string.Join(",url=", names.Select(n => address(n) + "&quality=" + n.Split('_')[1]))) + "&amp;video_id=" + id
                        + " allowscriptaccess=\"always\">\n</body></html>\n");

                string name = names.FirstOrDefault(n => n.StartsWith(req.Query["itag"] + "_"));
                return name == null ? NotFound(res) : Send(res, Path.Combine(dir, name + ".flv"));
            }
            string page = Path.Combine(folder, req.Host.Host, path);
            return File.Exists(page) ? Send(res, page) : NotFound(res);
        }

        static Task Send(HttpResponse res, string file)
        {
            res.ContentLength = new FileInfo(file).Length;
            return res.SendFileAsync(file);
        }

        static Task NotFound(HttpResponse res)
        {
            res.StatusCode = 404;
            return Task.CompletedTask;
        }
    }
}
