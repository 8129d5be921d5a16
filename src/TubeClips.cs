/*
 * Downloads a page and collects video IDs from links in its URL or, failing that, in its body, in
 * plain and JSON-escaped forms. Each distinct 11-character ID becomes a Clip, which makes its own
 * info request when constructed. CountErr counts clips whose lookup set an error; such clips are
 * still kept in Clips.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TubeLoader
{
    /// <summary>
    /// Filled by Clip's progress handler: byte counts, elapsed milliseconds and bytes per second.
    /// </summary>
    public class DownloadArgs
    {
        public int Percent;
        public int DownloadProgress;
        public int Total;
        public int DownloadSpeed;
        public int Time;

    }

    internal class TubeClips
    {
        public List<Clip> Clips;
        List<string> IDs;

        public int Count;
        public int CountErr;

        /// <summary>
        /// An ID is taken as exactly this many characters after a link prefix.
        /// </summary>
        int IDLength = 11;

        public TubeClips(string Url)
        {
            Clips = new List<Clip>();
            IDs = new List<string>();

            Count = GetClipsFromURL(Url);

        }

        /// <summary>
        /// Failures are swallowed. Count is incremented as clips are added, so after an exception
        /// it still reports those added before it. Clips and IDs are never cleared, so a second
        /// call adds to them while Count restarts at 0.
        /// </summary>
        public  int GetClipsFromURL(string gUrl)
        {
            Count = 0;

            try
            {
                WebClient wc = new WebClient();
                string body = wc.DownloadString(gUrl);

                CPageInfo input = new CPageInfo();
                input.Url = gUrl;
                input.Body = body;

                Count = CreateClipList(input);
            }
            catch (Exception ex)
            {
                
            }
            return Count;
        }
       
        private int CreateClipList(CPageInfo input)
        {
            Count = 0;
            string text = input.Url;
            // Only http or https URLs are scanned. A URL shorter than 7 characters throws here,
            // which GetClipsFromURL swallows.
            if (text.Substring(0, 7).ToLower() != "http://" && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            text = input.Body;
            
            string cliplink = "www.youtube.com/watch?v=";
            string cliplinkEmbed= "www.youtube.com/v/";
            string cliplinkSh= "http://youtu.be/";

            // Same prefixes with slashes escaped as "\/", as they appear inside JSON text.
            string cliplinkJSON = "www.youtube.com\\/watch?v=";
            string cliplinkJSONEmbed = "www.youtube.com\\/v\\/";
            string cliplinkJSONSh = "http:\\/\\/youtu.be\\/";


            int offset = 0;
            bool isUrl = false;

            #region Url
            // Each scan restarts at offset 0, and AppendClipID moves the offset past each match
            // until none is left.
            offset = 0;
            while (AppendClipID(input.Url, cliplink, ref offset)) isUrl=true;

            offset = 0;
            while (AppendClipID(input.Url, cliplinkEmbed, ref offset)) isUrl = true;

            offset = 0;
            while (AppendClipID(input.Url, cliplinkSh, ref offset)) isUrl = true;
            #endregion

            // A link in the URL itself means the page body is not scanned.
            if (isUrl) return Count;

            #region Body
            offset = 0;
            while (AppendClipID(input.Body, cliplink, ref offset));

            offset = 0;
            while (AppendClipID(input.Body, cliplinkEmbed, ref offset));

            offset = 0;
            while (AppendClipID(input.Body, cliplinkSh, ref offset));

            offset = 0;
            while (AppendClipID(input.Body, cliplinkJSON, ref offset));

            offset = 0;
            while (AppendClipID(input.Body, cliplinkJSONEmbed, ref offset));

            offset = 0;
            while (AppendClipID(input.Body, cliplinkJSONSh, ref offset)) ;
            #endregion


            return Count;
        }

        /// <summary>
        /// Returns true for every prefix match, duplicates included, and false when none is left,
        /// which ends the caller's loop. Substring throws if fewer than 11 characters follow the
        /// prefix.
        /// </summary>
        private bool AppendClipID(string Text, string prefix, ref int idx)
        {
            idx = Text.IndexOf(prefix, idx);
            if (idx == -1) return false;
            idx += prefix.Length;

            string ID = Text.Substring(idx, IDLength);
            // The duplicate check spans every prefix form, so an ID seen as both a watch link and
            // an embed link yields one Clip.
            string res = IDs.Find(str => (str == ID));
            if (res == null)
            {
                IDs.Add(ID);
                Clip clip = new Clip(ID);
                Clips.Add(clip); Count++;
                if (clip.Error() != null)
                {
                    CountErr++;
                    return true;
                }
            }
            return true;
        }



        
    }


    /// <summary>
    /// Pairs the requested URL with the downloaded page text for CreateClipList.
    /// </summary>
    public class CPageInfo
    {
        public String Url;
        public String Body;
    }

}
