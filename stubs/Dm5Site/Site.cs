// A stand-in for the comic site at http://www.dm5.com/, which these machines can't reach. It serves a
// small catalogue of its own on 127.0.0.1 and is reached as the plug-in's HTTP proxy, so the plug-in's
// absolute URLs arrive here unchanged and are routed by their path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Dm5Site
{
    public record Chapter(int Id, string Name, int PictureCount);
    public record Comic(int Id, string Name, bool HasModeratorLink, Chapter[] Chapters);

    public static class Site
    {
        public static readonly Comic[] Comics =
        {
            new Comic(1, "星之海", true, new[] { new Chapter(101, "第1话", 3), new Chapter(102, "第2话", 2), new Chapter(103, "第3话", 4) }),
            new Comic(2, "风之旅", false, new[] { new Chapter(201, "上卷", 2), new Chapter(202, "下卷", 3) }),
        };
        public static readonly Dictionary<string, string> Users = new Dictionary<string, string> { { "reader", "secret1" } };

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            app.MapGet("/Type.aspx", (int id) =>
            {
                Comic comic = Comics.FirstOrDefault(c => c.Id == id);
                return comic == null ? Results.NotFound() : Results.Content(ComicPage(comic), "text/html; charset=utf-8");
            });
            app.MapGet("/display.aspx", (int id) =>
            {
                Chapter chapter = FindChapter(id);
                return chapter == null ? Results.NotFound() : Results.Content(string.Format(
                    "<html><body><div class=\"nav\"><a href=\"/\" class=\"home\">首页</a> &gt;&gt;&nbsp;{0} &nbsp;</div></body></html>",
                    chapter.Name), "text/html; charset=utf-8");
            });
            app.MapPost("/ajax/DM5Func.FuncAjax,DM5Func.ashx", async (HttpRequest request, string _method) =>
            {
                Dictionary<string, StringValues> body = await ReadBody(request);
                if (_method == "UnImageDes")
                    return Results.Text(string.Format("'{0}'", Encoding.UTF8.GetString(Xor(Convert.FromBase64String(body["date"]), body["key"]))));
                Chapter chapter = FindChapter(int.TryParse(body.GetValueOrDefault("strid"), out int id) ? id : 0);
                if (_method != "ImageDes" || chapter == null)
                    return Results.NotFound();
                string key = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 16);
                IEnumerable<string> encoded = PictureLocations(chapter).Select(l => string.Format("'{0}'", Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(l), key))));
                return Results.Text(string.Format("[{0},'{1}']", string.Join(",", encoded), key));
            });
            app.MapPost("/UserInfo_inc.aspx", async (HttpRequest request, HttpResponse response) =>
            {
                Dictionary<string, StringValues> form = await ReadBody(request);
                string user = form.GetValueOrDefault("UserName");
                if (user != null && Users.TryGetValue(user, out string password) && password == form.GetValueOrDefault("pw"))
                    response.Headers.SetCookie = string.Format("dm5_user={0}; path=/", Uri.EscapeDataString(user));
                return Results.Content("<html><body><form method=\"post\">登录</form></body></html>", "text/html; charset=utf-8");
            });
            return app;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static IEnumerable<string> PictureLocations(Chapter chapter)
        {
            return Enumerable.Range(1, chapter.PictureCount).Select(i => string.Format("http://img.dm5.com/{0}/{1:d3}.jpg", chapter.Id, i));
        }

        private static Chapter FindChapter(int id)
        {
            return Comics.SelectMany(c => c.Chapters).FirstOrDefault(c => c.Id == id);
        }

        // The page of a comic: its name, then links around its chapters. With a moderator link the chapters
        // follow it; without, they follow a bookmark link and twelve other links.
        private static string ComicPage(Comic comic)
        {
            StringBuilder page = new StringBuilder("<html><body><a href=\"/\" class=\"home\">首页</a>\n");
            page.AppendFormat("<table><tr><td align=\"center\" width=\"345\"><b>{0}</b></td></tr></table>\n", comic.Name);
            if (comic.HasModeratorLink)
                page.Append("<a href=\"/user/7\" class=\"user\">版主: moon</a>\n");
            else
            {
                page.Append("<a href=\"#\" class=\"mark\">加入书签</a>\n");
                for (int i = 1; i <= 12; i++)
                    page.AppendFormat("<a href=\"Type.aspx?id={0}&amp;page={1}\" class=\"page\">{1}</a>\n", comic.Id, i);
            }
            foreach (Chapter chapter in comic.Chapters)
                page.AppendFormat("<a href=\"showcomic{0}/\" target=\"_blank\">{1}</a>\n", chapter.Id, chapter.Name);
            page.AppendFormat("<a href=\"/download/{0}\" class=\"down\">查看下载地址</a>\n", comic.Id);
            page.Append("<a href=\"/about\" class=\"foot\">关于我们</a></body></html>");
            return page.ToString();
        }

        // The plug-in posts its arguments as a query string, sent as application/xml.
        private static async Task<Dictionary<string, StringValues>> ReadBody(HttpRequest request)
        {
            using StreamReader reader = new StreamReader(request.Body, Encoding.UTF8);
            return QueryHelpers.ParseQuery(await reader.ReadToEndAsync());
        }

        // A picture's location XORed with the key's bytes: applied again with the same key it gives the location back.
        private static byte[] Xor(byte[] data, string key)
        {
            byte[] keyBytes = Encoding.ASCII.GetBytes(key);
            return data.Select((b, i) => (byte)(b ^ keyBytes[i % keyBytes.Length])).ToArray();
        }
    }
}
