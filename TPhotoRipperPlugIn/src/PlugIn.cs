/*
 * Scrapes a comic site for a photo-ripper host: it sorts a URL into album list, single album or
 * neither, then fills AlbumList or AlbumPicList objects from the site's HTML and AJAX replies.
 * GetAlbumList downloads a list page and picks album links out of its anchors, using marker link
 * texts to find where the album links begin and end. GetAlbumPicList turns an album URL into a
 * numeric id, reads the volume title from the display page, and gets image locations from
 * GetImageList2. GetImageList2 calls GetImageCount once and then GetImage once per page, and each
 * GetImage makes two POSTs in order: the first reply's data and key feed the second. The overloads
 * that take a user name and password drop them and call the two-argument versions.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;
using TPhotoRipperPlugInSDK;

namespace TPhotoRipperPlugIn
{
    public class PlugIn : IPhotoRipperPlugIn
    {
        #region IPhotoRipperPlugIn Members

        /// <summary>
        /// Matches list pages by a numeric id query value; GetURLType tests it before R_ALBUM_URL,
        /// so a URL matching both counts as an album list.
        /// </summary>
        private Regex R_ALBUM_LIST_URL = new Regex(@"www.dm5.com/Type.aspx\?id=(?<id>[\d]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the digits after showcomic; for ".../showcomic1234" the id is 1234, which later
        /// goes into display.aspx?id=1234 and into the AJAX posts.
        /// </summary>
        private Regex R_ALBUM_URL = new Regex(@"www.dm5.com/showcomic(?<id>[\d]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Reads the volume name from the HTML-encoded breadcrumb, taking the text after two
        /// "&amp;gt;" and an "&amp;nbsp;" up to " &amp;nbsp;", so the name cannot contain '&amp;'.
        /// </summary>
        private Regex R_VOLNAME = new Regex(@"&gt;&gt;&nbsp;(?<volname>[^&]+) &nbsp;", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Reply is a bracketed, comma-separated list whose last element is the key and whose
		/// earlier elements are per-page data.
		/// </summary>
		private string T_GET_IMGDES = @"http://www.dm5.com/ajax/DM5Func.FuncAjax,DM5Func.ashx?_method=ImageDes&_session=no";
		/// <summary>
		/// Takes one data element plus the key and replies with an image location wrapped in single
		/// quotes.
		/// </summary>
		private string T_GET_UNIMGDES = @"http://www.dm5.com/ajax/DM5Func.FuncAjax,DM5Func.ashx?_method=UnImageDes&_session=no";
        public string PlugInName
        {
            get { return "DM5 (Origin as Final Eden)"; }
        }

        public string Author
        {
            get { return "belleza, 2010"; }
        }

        public string TargetSiteURL
        {
            get { return "http://www.dm5.com/"; }
        }


        public URLType GetURLType(string aURL)
        {
            Match match = R_ALBUM_LIST_URL.Match(aURL);
            if (match.Success)
                return URLType.IsAlbumList;
            match = R_ALBUM_URL.Match(aURL);
            if (match.Success)
                return URLType.IsAlbum;
            return URLType.IsNothing;
        }

        public AlbumList GetAlbumList(string aURL, string aReferer)
        {
            AlbumList resultList = new AlbumList(aURL);

            Match match = R_ALBUM_LIST_URL.Match(aURL);
            if (!match.Success)
                return resultList;

            WebClient wc = new WebClient();
            wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
            wc.Encoding = Encoding.UTF8;
            string listHTML = wc.DownloadString(aURL);
            // The list name comes from the bold text in a centred 345-wide cell; when no such cell
            // exists, listName keeps whatever AlbumList set.
            Match listMatch = new Regex("<tr><td align=\"center\" width=\"345\"><b>(?<listName>[^<]+)</b>", RegexOptions.Compiled).Match(listHTML);
            if (listMatch.Success)
            {
                resultList.listName = listMatch.Result("${listName}");
            }
            MatchCollection matches = new Regex("<a href=\"(?<comicURL>[^\"]+)\"[^>]+>(?<comicName>[^<]+)</a>", RegexOptions.Compiled).Matches(listHTML);
            // First pass: links come after one whose text contains 版主 and stop at one whose text
            // is exactly 查看下载地址. The marker links themselves are never added.
            bool HitBar = false;
            foreach (Match m in matches)
            {
                if (m.Result("${comicName}").Contains("版主"))
                    HitBar = true;
                else if (m.Result("${comicName}") == "查看下载地址")
                    HitBar = false;
                else if (HitBar)
                {
                    string url = m.Result("${comicURL}");
                    resultList.Add(new Album(m.Result("${comicName}"), url.Contains(TargetSiteURL) ? url : string.Format("{0}{1}", TargetSiteURL, url)));
                }
            }

            bool hitNewVol = false;
            int caret = 0;
            // Fallback pass, run only when the first pass found nothing.
            if (resultList.Count == 0)
            {
                foreach (Match m in matches)
                {
                    // A 书签 link sets caret to 13, and each later match counts it down. The 13th
                    // match after the bookmark brings it to 0, turns collection on and is itself
                    // added, so the 12 matches just after the bookmark are skipped.
                    if (caret != 0)
                    {
                        --caret;
                        if (caret == 0)
                            hitNewVol = true;
                    }
                    if (m.Result("${comicName}").Contains(@"书签"))
                    {
                        caret = 13;
                        continue;
                    }
                    else if (m.Result("${comicName}") == "查看下载地址")
                        hitNewVol = false;
                    else if (hitNewVol)
                    {
                        string url = m.Result("${comicURL}");
                        resultList.Add(new Album(m.Result("${comicName}"), url.Contains(TargetSiteURL) ? url : string.Format("{0}{1}", TargetSiteURL, url)));
                    }
                }
            }

            return resultList;
        }

        public AlbumList GetAlbumList(string aURL, string aReferer, string aUsername, string aPassword)
        {
            return GetAlbumList(aURL, aReferer);
        }

        public AlbumPicList GetAlbumPicList(string aURL, string aReferer)
        {
            AlbumPicList resultList = new AlbumPicList(aURL);

            Match match = R_ALBUM_URL.Match(aURL);
            if (!match.Success)
                return resultList;

            string id = match.Result("${id}");
            if (string.IsNullOrWhiteSpace(id))
                return resultList;

            // Redirects are followed, at most five. The final ResponseUri is kept as the referer
            // for every picture item.
            HttpWebResponse webRep = GetWebResponse(string.Format("{0}display.aspx?id={1}", TargetSiteURL, id));
            if (webRep == null)
                return resultList;

            string currentUrl = webRep.ResponseUri.ToString();
            string rep = DumpResponse(webRep);
            webRep.Close();

            Match titleMatch = R_VOLNAME.Match(rep);
            if (titleMatch.Success)
            {
                resultList.albumName = titleMatch.Result("${volname}");
            }

			// The image list depends only on the id, not on the page HTML just read.
			var picList = GetImageList2(id);
            if (picList == null || picList.Length == 0)
                return resultList;

            foreach (string picLoc in picList)
            {
                AlbumPicItem item = new AlbumPicItem(picLoc, currentUrl);
                resultList.Add(item);
            }

            return resultList;
        }

		/// <summary>
		/// Sends a HEAD request. Any exception, including the WebException that GetResponse throws
		/// for error statuses, gives false.
		/// </summary>
		private bool IsURLExists(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
				return false;
			HttpWebRequest webReq = WebRequest.Create(url) as HttpWebRequest;
			if (webReq == null)
				return false;

			webReq.Method = "HEAD";
			try
			{
				HttpWebResponse webRep = webReq.GetResponse() as HttpWebResponse;
				if (webRep == null)
					return false;

				webRep.Close();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Exceptions from GetResponse are not caught here, so they reach the caller.
        /// </summary>
        private HttpWebResponse GetWebResponse(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            HttpWebRequest webReq = WebRequest.Create(url) as HttpWebRequest;
            webReq.AllowAutoRedirect = true;
            webReq.MaximumAutomaticRedirections = 5;
            if (webReq == null)
                return null;

            return webReq.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Returns null when the URL or arguments are blank or no encoding is given. The request
        /// stream is disposed before GetResponse so the whole body has been written first.
        /// </summary>
        private HttpWebResponse GetWebResponsePost(string url, string args, Encoding enc)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(args) || enc == null)
                return null;

            byte[] postData = enc.GetBytes(args);
            if (postData == null)
                return null;

            HttpWebRequest webReq = WebRequest.Create(url) as HttpWebRequest;
            if (webReq == null)
                return null;

            webReq.Method = "POST";
            webReq.ContentType = "application/xml";
            webReq.ContentLength = postData.Length;

            Stream webStr = webReq.GetRequestStream();
            try
            {
                webStr.Write(postData, 0, postData.Length);
            }
            finally
            {
                if (webStr != null)
                    webStr.Dispose();
            }

            return webReq.GetResponse() as HttpWebResponse;
        }

		/// <summary>
		/// Example: the reply "['a','b','k']" loses its outer brackets, splits into three elements,
		/// and page 1 gives data "b" and key "k". Because the reply is split on commas, data
		/// elements cannot contain commas.
		/// </summary>
		private string GetImage(string id, int page)
		{
			if (string.IsNullOrWhiteSpace(id) || page < 0)
				return null;

			var webRep = GetWebResponsePost(T_GET_IMGDES, string.Format(@"strid={0}&strpage={1}", id, page), Encoding.UTF8);
			if (webRep == null)
				return null;

			var resultStr = DumpResponse(webRep);
			webRep.Close();

			if (string.IsNullOrWhiteSpace(resultStr))
				return null;

			resultStr = resultStr.Substring(1, resultStr.Length - 2);
			var resultArray = resultStr.Split(',');
			// The page index must fall inside the array; a page equal to the last index would read
			// the key as data.
			if (resultArray.Length < page + 1)
				return null;

			var data = resultArray[page].Trim(new char[] { '\'', ' ', '[', ']' });
			var key	= resultArray[resultArray.Length - 1].Trim(new char[] { '\'', ' ', '[', ']' });
			if (string.IsNullOrWhiteSpace(data) || string.IsNullOrWhiteSpace(key))
				return null;

			/***I Know this is stupid way.******/
			var secWebRep = GetWebResponsePost(T_GET_UNIMGDES, string.Format(@"date={0}&key={1}", HttpUtility.UrlEncode(data), key), Encoding.UTF8);
			// This is the second POST: it sends the URL-encoded data and the raw key, and its
			// reply is the quoted location.
			var resultLoc = DumpResponse(secWebRep);
			secWebRep.Close();

			if (string.IsNullOrWhiteSpace(resultLoc))
				return null;
			return resultLoc.Trim(new char[]{'\''});
		}

		/// <summary>
		/// The page count is the number of elements minus the trailing key; for example, three
		/// elements give 2 pages. Fewer than two elements give 0.
		/// </summary>
		private int GetImageCount(string id)
		{
			if (string.IsNullOrWhiteSpace(id))
				return 0;

			// Only the page-0 reply is requested to get the count.
			var webRep = GetWebResponsePost(T_GET_IMGDES, string.Format(@"strid={0}&strpage={1}", id, "0"), Encoding.UTF8);
			if (webRep == null)
				return 0;

			var resultStr = DumpResponse(webRep);
			webRep.Close();

			if (string.IsNullOrWhiteSpace(resultStr))
				return 0;

			resultStr = resultStr.Substring(1, resultStr.Length - 2);
			var resultArray = resultStr.Split(',');
			if (resultArray.Length < 2)
				return 0;

			return resultArray.Length - 1;
		}

		/// <summary>
		/// Makes 1 + 2×count requests, so 10 pages cost 21 POSTs. Pages whose location comes back
		/// blank are dropped, so the array can be shorter than count; it is null when nothing was
		/// found.
		/// </summary>
		private string[] GetImageList2(string id)
		{
			if (string.IsNullOrWhiteSpace(id))
				return null;

			int count = GetImageCount(id);
			if (count <= 0)
				return null;

			var picLocList = new List<string>();
			for (int i = 0; i < count; ++i)
			{
				var picLoc = GetImage(id, i);
				if (!string.IsNullOrWhiteSpace(picLoc))
				{
					picLocList.Add(picLoc);
				}
			}

			if (picLocList.Count > 0)
				return picLocList.ToArray();
			return null;
		}

        /// <summary>
        /// Decodes only page 0's location and builds the other pages' URLs by numbering. Example:
        /// ".../img/abc005.jpg" with size 3 gives abc005.jpg, abc006.jpg and abc007.jpg.
        /// </summary>
        private string[] GetImageList(string id)
        {
			if (string.IsNullOrWhiteSpace(id))
				return null;

			var webRep = GetWebResponsePost(T_GET_IMGDES, string.Format(@"strid={0}&strpage={1}", id, "0"), Encoding.UTF8);
			if (webRep == null)
				return null;

			var resultStr = DumpResponse(webRep);
			webRep.Close();

			if (string.IsNullOrWhiteSpace(resultStr))
				return null;

			resultStr = resultStr.Substring(1, resultStr.Length - 2);
			var resultArray = resultStr.Split(',');
			if (resultArray.Length < 2)
				return null;

			int size = resultArray.Length - 1;
			var data = resultArray[0].Trim(new char[] { '\'', ' ', '[', ']' });
			var key = resultArray[size].Trim(new char[] { '\'', ' ', '[', ']' });
			if (string.IsNullOrWhiteSpace(data) || string.IsNullOrWhiteSpace(key))
				return null;

			/***I Know this is stupid way.******/
			var secWebRep = GetWebResponsePost(T_GET_UNIMGDES, string.Format(@"date={0}&key={1}", HttpUtility.UrlEncode(data), key), Encoding.UTF8);
			var resultLoc = DumpResponse(secWebRep);
			secWebRep.Close();

			if (string.IsNullOrWhiteSpace(resultLoc))
				return null;

			resultLoc = resultLoc.Trim(new char[]{'\''});

			var uri = new Uri(resultLoc);
			var imgName = uri.Segments[uri.Segments.Length - 1];
			var ext = Path.GetExtension(resultLoc);
			var namePart = Path.GetFileNameWithoutExtension(imgName);
			string indexPart;
			// The last three characters of the file name are taken as the start number; a name of
			// three characters or fewer is all number with an empty prefix.
			if (namePart.Length > 3)
			{
				indexPart = namePart.Substring(namePart.Length - 3, 3);
				namePart = namePart.Substring(0, namePart.Length - 3);
			}
			else
			{
				indexPart = namePart;
				namePart = string.Empty;
			}

			int startIdx = 0;
			// Returns null when those characters are not an integer, such as "abcxyz".
			if (!int.TryParse(indexPart, out startIdx))
				return null;

			// Rebuilds the base from scheme, host and every segment but the file name; the port
			// and query are not carried over.
			string url = string.Format(@"{0}://{1}", uri.Scheme, uri.Host);
			for (int i = 0; i < uri.Segments.Length - 1; ++i)
			{
				url += uri.Segments[i];
			}

			var resultLst = new List<string>();

			for (int i = 0; i < size; ++i)
			{
				// d3 pads to three digits, so 7 becomes 007, while 1000 stays four digits.
				resultLst.Add(string.Format(@"{0}{1}{2:d3}{3}", url, namePart, i + startIdx, ext));
			}

			return resultLst.ToArray();
        }

        /// <summary>
        /// Reads the whole body as text. The caller still closes the response.
        /// </summary>
        private string DumpResponse(HttpWebResponse rep)
        {
            if (rep == null)
                return null;

            StreamReader sr = new StreamReader(rep.GetResponseStream());
            try
            {
                return sr.ReadToEnd();
            }
            finally
            {
                if (sr != null)
                    sr.Dispose();
            }
        }

        /// <summary>
        /// Posts the login form with fixed ASP.NET event, view-state and validation fields along
        /// with the given user name and password. It returns the raw Set-Cookie header of the
        /// reply, which is null when the header is absent.
        /// </summary>
        public string GetLoginedCookie(string aUsername, string aPassword)
        {
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
            wc.Headers.Add("referer", "http://www.dm5.com/UserInfo_inc.aspx");
            NameValueCollection tempDic = new NameValueCollection();
            tempDic.Add("__EVENTTARGET", "");
            tempDic.Add("__EVENTARGUMENT", "");
            tempDic.Add("__VIEWSTATE", "/wEPDwUKMTk1ODk3MTg0NQ9kFgICAQ9kFgQCAQ9kFgICAg9kFgICAQ9kFgICAw8WAh4Hb25DbGljawUyd2luZG93Lm9wZW4oJ2h0dHA6Ly9iYnMuZmluYWxlZGVuLmNvbS96aHVjZS5waHAnKTtkAgMPZBYCAgEPZBYCAgIPZBYCAgEPFgIfAAUyd2luZG93Lm9wZW4oJ2h0dHA6Ly9iYnMuZmluYWxlZGVuLmNvbS9tZW1jcC5waHAnKTtkZIViKQKy9+Z62zsLJtzd00r3SGdV");
            tempDic.Add("UserName", aUsername);
            tempDic.Add("pw", aPassword);
            tempDic.Add("Select1", "一年");
            tempDic.Add("Submit1", "登录");
            tempDic.Add("__EVENTVALIDATION", "/wEWBgLuq6lLAq+u6rYIAtDvzu8MAtnqj9oKArursYYIAtWjxq8OPSHB69yL7pQsEzgUrlUjDoMq9Bs=");
            wc.UploadValues(@"http://www.dm5.com/UserInfo_inc.aspx", tempDic);

            return wc.ResponseHeaders.Get("Set-Cookie");
        }

        public AlbumPicList GetAlbumPicList(string aURL, string aReferer, string aUsername, string aPassword)
        {
            return GetAlbumPicList(aURL, aReferer);
        }

        #endregion
    }
}
