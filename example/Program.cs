/*
 * Drives a loaded plug-in from the command line, one argument at a time. After the load check it
 * prints the plug-in's three names, then walks the remaining arguments left to right. A "login"
 * followed by two more arguments is taken as one credential call and consumes all three. Every
 * other argument goes to GetURLType, and only list or album URLs lead to a second call that
 * fetches and prints their entries.
 */
using System;
using TPhotoRipperPlugInSDK;

namespace Example
{
    // The host's part: loads the plug-in DLL named by the first argument through TPhotoRipperPlugInLoader,
    // then prints what the plug-in returns for each further argument (a URL, or "login USER PASSWORD").
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example PLUGIN.dll [URL | login USER PASSWORD]...");
                // Exit codes: 2 for a usage error, 1 for a plug-in that did not load, 0 for a
                // finished run.
                return 2;
            }
            TPhotoRipperPlugInLoader loader = new TPhotoRipperPlugInLoader(args[0]);
            if (!loader.isReady)
            {
                Console.WriteLine("not loaded: {0}", loader.lastError);
                return 1;
            }
            IPhotoRipperPlugIn plugIn = loader.plugIn;
            Console.WriteLine("{0}\n{1}\n{2}", plugIn.PlugInName, plugIn.Author, plugIn.TargetSiteURL);
            for (int i = 1; i < args.Length; i++)
            {
                // A "login" with fewer than two arguments after it is not treated as a login; it
                // falls through and is classified as a URL.
                if (args[i] == "login" && i + 2 < args.Length)
                {
                    Console.WriteLine("login {0}: {1}", args[i + 1], plugIn.GetLoginedCookie(args[i + 1], args[i + 2]));
                    // Skips the user and password so they are not classified as URLs. With the
                    // loop's own increment, args [dll, login, u, p, url] go from i=1 straight to
                    // i=4.
                    i += 2;
                    continue;
                }
                URLType type = plugIn.GetURLType(args[i]);
                Console.WriteLine("{0}: {1}", args[i], type);
                if (type == URLType.IsAlbumList)
                {
                    AlbumList list = plugIn.GetAlbumList(args[i], plugIn.TargetSiteURL);
                    Console.WriteLine(list.listName);
                    foreach (Album album in list)
                        Console.WriteLine("  {0}", album);
                }
                else if (type == URLType.IsAlbum)
                {
                    AlbumPicList pictures = plugIn.GetAlbumPicList(args[i], plugIn.TargetSiteURL);
                    Console.WriteLine(pictures.albumName);
                    foreach (AlbumPicItem picture in pictures)
                        Console.WriteLine("  {0}    (referer {1})", picture.url, picture.referer);
                }
            }
            return 0;
        }
    }
}
