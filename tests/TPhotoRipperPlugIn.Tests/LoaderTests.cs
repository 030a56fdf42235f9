/*
 * Checks the loader and the SDK's list types against the plug-in DLL in a plugins folder under the
 * test output directory. LoadPlugIn is shared with SiteTests and fails the calling test with the
 * loader's error text when loading does not succeed, so later assertions never run on an unloaded
 * plug-in. The remaining tests cover the loader's three failure cases, URL classification, and how
 * the lists treat repeated entries.
 */
using System;
using System.IO;
using TPhotoRipperPlugInSDK;
using Xunit;

namespace TPhotoRipperPlugIn.Tests
{
    public class LoaderTests
    {
        public static readonly string PlugInPath = Path.Combine(AppContext.BaseDirectory, "plugins", "TPhotoRipperPlugIn.dll");

        public static IPhotoRipperPlugIn LoadPlugIn()
        {
            TPhotoRipperPlugInLoader loader = new TPhotoRipperPlugInLoader(PlugInPath);
            Assert.True(loader.isReady, loader.lastError);
            return loader.plugIn;
        }

        [Fact]
        public void LoadsBuiltPlugInAndItsNames()
        {
            TPhotoRipperPlugInLoader loader = new TPhotoRipperPlugInLoader(PlugInPath);
            Assert.True(loader.isReady);
            Assert.False(loader.hasError);
            Assert.Equal("DM5 (Origin as Final Eden)", loader.plugIn.PlugInName);
            Assert.Equal("belleza, 2010", loader.plugIn.Author);
            Assert.Equal("http://www.dm5.com/", loader.plugIn.TargetSiteURL);
        }

        [Fact]
        public void LoaderReportsMissingBadAndForeignFiles()
        {
            // A path with no file gives a fixed message in lastError rather than an exception.
            TPhotoRipperPlugInLoader missing = new TPhotoRipperPlugInLoader(Path.Combine(AppContext.BaseDirectory, "no-such-plugin.dll"));
            Assert.False(missing.isReady);
            Assert.Equal("DLL file not exists.", missing.lastError);

            // The temporary file is deleted before the asserts, so they check only what the
            // constructor recorded.
            string notAssembly = Path.GetTempFileName();
            File.WriteAllText(notAssembly, "not an assembly");
            TPhotoRipperPlugInLoader bad = new TPhotoRipperPlugInLoader(notAssembly);
            File.Delete(notAssembly);
            Assert.True(bad.hasError);
            Assert.False(bad.isReady);

            // A readable assembly that the loader does not accept as a plug-in leaves both isReady
            // and hasError false. This separates it from a file that fails to load, which sets
            // hasError.
            TPhotoRipperPlugInLoader foreign = new TPhotoRipperPlugInLoader(typeof(TPhotoRipperPlugInLoader).Assembly.Location);
            Assert.False(foreign.isReady);
            Assert.False(foreign.hasError);
        }

        [Fact]
        public void GetURLTypeClassifiesListAlbumAndOtherURLs()
        {
            IPhotoRipperPlugIn plugIn = LoadPlugIn();
            Assert.Equal(URLType.IsAlbumList, plugIn.GetURLType("http://www.dm5.com/Type.aspx?id=1"));
            Assert.Equal(URLType.IsAlbum, plugIn.GetURLType("http://www.dm5.com/showcomic101/"));
            Assert.Equal(URLType.IsNothing, plugIn.GetURLType("http://www.dm5.com/UserInfo_inc.aspx"));
        }

        [Fact]
        public void ListsDropRepeatedEntries()
        {
            // The initializer calls Add for each item; the second "a" is dropped, and first-seen
            // order is kept.
            CUniqueStringList strings = new CUniqueStringList { "a", "b", "a" };
            Assert.Equal(new[] { "a", "b" }, strings);

            AlbumList albums = new AlbumList("http://www.dm5.com/Type.aspx?id=1");
            albums.Add(new Album("Vol 1", "http://www.dm5.com/showcomic101/"));
            albums.Add(new Album("Vol 1", "http://www.dm5.com/showcomic101/"));
            albums.Add(new Album("Vol 1", "http://www.dm5.com/showcomic102/"));
            // The exact repeat is dropped while the same name with another URL is kept. The list
            // therefore holds 2 entries, with showcomic102 at index 1.
            Assert.Equal(2, albums.Count);
            Assert.Equal("http://www.dm5.com/showcomic102/", albums[1].albumURL);
            // Equals on the list accepts an Album and is true for one whose albumURL is already
            // listed, even under another name. It is false for an empty AlbumList and for null.
            Assert.True(albums.Equals(new Album("Vol 2", "http://www.dm5.com/showcomic102/")));
            Assert.False(albums.Equals(new AlbumList()));
            Assert.False(albums.Equals(null));
        }
    }
}
