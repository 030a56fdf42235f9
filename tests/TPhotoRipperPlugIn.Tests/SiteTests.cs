using System;
using System.Linq;
using System.Net;
using Dm5Site;
using Microsoft.AspNetCore.Builder;
using TPhotoRipperPlugInSDK;
using Xunit;

namespace TPhotoRipperPlugIn.Tests
{
    // Starts the stand-in site in this process and makes it the proxy of the plug-in's web calls.
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server choose a free port. _site.Urls shows the bound address only after
        /// StartAsync, which is why the proxy is set after the start.
        /// </summary>
        private readonly WebApplication _site = Site.Build(new[] { "--urls", "http://127.0.0.1:0" });

        public SiteFixture()
        {
            _site.StartAsync().Wait();
            // DefaultWebProxy is process-wide, so every test in this process that makes such
            // requests goes through the site.
            WebRequest.DefaultWebProxy = new WebProxy(_site.Urls.First());
        }

        public void Dispose()
        {
            _site.StopAsync().Wait();
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test loads the plug-in afresh.
        /// </summary>
        private readonly IPhotoRipperPlugIn _plugIn = LoaderTests.LoadPlugIn();

        private static Album[] ChaptersOf(Comic comic)
        {
            return comic.Chapters.Select(c => new Album(c.Name, string.Format("http://www.dm5.com/showcomic{0}/", c.Id))).ToArray();
        }

        [Fact]
        public void GetAlbumListReadsChaptersAfterModeratorLink()
        {
            AlbumList list = _plugIn.GetAlbumList("http://www.dm5.com/Type.aspx?id=1", _plugIn.TargetSiteURL);
            Assert.Equal("星之海", list.listName);
            Assert.Equal(ChaptersOf(Site.Comics[0]), list);
            Assert.All(list, a => Assert.Equal(URLType.IsAlbum, _plugIn.GetURLType(a.albumURL)));
            // A chapter URL is not a list URL, so the result is an empty list, not null.
            Assert.Empty(_plugIn.GetAlbumList("http://www.dm5.com/showcomic101/", _plugIn.TargetSiteURL));
        }

        [Fact]
        public void GetAlbumListSkipsTwelveLinksAfterBookmark()
        {
            AlbumList list = _plugIn.GetAlbumList("http://www.dm5.com/Type.aspx?id=2", _plugIn.TargetSiteURL);
            // Comic 2's twelve page links sit between the bookmark link and its chapters. The
            // expected list holds only its two chapters, so none of those links may appear.
            Assert.Equal(ChaptersOf(Site.Comics[1]), list);
        }

        [Fact]
        public void GetAlbumPicListDecodesEachPictureOnce()
        {
            string chapterURL = _plugIn.GetAlbumList("http://www.dm5.com/Type.aspx?id=1", _plugIn.TargetSiteURL)[0].albumURL;
            AlbumPicList pictures = _plugIn.GetAlbumPicList(chapterURL, _plugIn.TargetSiteURL);
            Chapter chapter = Site.Comics[0].Chapters[0];
            Assert.Equal(chapter.Name, pictures.albumName);
            Assert.Equal(Site.PictureLocations(chapter).Select(l => new AlbumPicItem(l, "http://www.dm5.com/display.aspx?id=101")), pictures);
            Assert.Empty(_plugIn.GetAlbumPicList("http://www.dm5.com/Type.aspx?id=1", _plugIn.TargetSiteURL));
        }

        [Fact]
        public void GetLoginedCookieNamesUserOnlyForRightPassword()
        {
            Assert.Contains("reader", _plugIn.GetLoginedCookie("reader", "secret1"));
            // A wrong password gives null rather than an empty string.
            Assert.Null(_plugIn.GetLoginedCookie("reader", "wrong"));
        }

        [Fact]
        public void CredentialFormsGiveWhatTwoArgumentFormsGive()
        {
            // The forms with user and password must give the same lists as the two-argument forms,
            // here with null as the second argument.
            Assert.Equal(_plugIn.GetAlbumList("http://www.dm5.com/Type.aspx?id=2", null),
                _plugIn.GetAlbumList("http://www.dm5.com/Type.aspx?id=2", null, "reader", "secret1"));
            Assert.Equal(_plugIn.GetAlbumPicList("http://www.dm5.com/showcomic202/", null),
                _plugIn.GetAlbumPicList("http://www.dm5.com/showcomic202/", null, "reader", "secret1"));
        }
    }
}
