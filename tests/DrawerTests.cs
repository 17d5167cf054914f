/*
 * The drawer's jobs, each in a hand-built drawer (ActivityNotification, ActivityAbout, ActivitySpport)
 * and in the ExpandableListAdapter's (the reading screen, ActivityNotificationTopics): categories,
 * favourites, text size, share and reset.
 */
namespace SOLRANOR.Tests
{
    using System.Data;
    using Android.Webkit;
    using SOLRANOR.Server;
    using Xunit;

    /// <summary>
    /// Every test first calls Register, then drives the phone with Do and checks three places: the
    /// server's Store, the app's local tables through Query, and the screen text that Do returns.
    /// </summary>
    public class DrawerTests : PhoneTest
    {
        /// <summary>
        /// The URL currently loaded in the view named webView, or null when the screen has no such
        /// view.
        /// </summary>
        string Page => Phone.FindView<WebView>("webView")?.Url;

        /// <summary>
        /// The URL the reading screen is expected to load, for example Reader(Aldenmoor, "3") gives
        /// DomainLink + Aldenmoor + "&amp;size=3".
        /// </summary>
        string Reader(string page, string size) => new SH101Settings().DomainLink + page + "&size=" + size;

        /// <summary>
        /// Reads the first row of tbl_MobUserNotification, so it needs a registration to exist
        /// first.
        /// </summary>
        string Imei => Query("SELECT IMEI FROM tbl_MobUserNotification").Rows[0][0].ToString();

        [Fact]
        public void CategoriesAreDownloadedStoredListedAndOpened()
        {
            Register();
            // Emptying tbl_Category means the drawer's list can only come from a fresh download.
            Exec("DELETE FROM tbl_Category");
            string screen = Do("home", "tap SETTINGS", "tap About", "home", "tap CATEGORIES");
            Assert.Equal("ActivityAbout", Current);
            Assert.Contains("\"Sports & Clubs\"", screen);
            Assert.DoesNotContain("Uncategorized", screen);
            // The drawer lists the categories without "Uncategorized", while the table keeps four
            // rows.
            Assert.Equal(4, Query("SELECT * FROM tbl_Category").Rows.Count);
            Do("tap Events");
            // Before any text size has been chosen, the reader opens at size "0".
            Assert.Equal(Reader(Aldenmoor + "/category/events/", "0"), Page);
            Do("home", "tap CATEGORIES", "tap Campus");
            Assert.Equal(Reader(Aldenmoor + "/category/campus/", "0"), Page);

            // A failed download lists "Empty".
            Exec("DELETE FROM tbl_Category");
            // With the server stopped, every category download after this point fails.
            Server.Stop();
            // Alternates between Support (even i) and About (odd i), four visits each. Each visit
            // waits until " Refreshing" has left the screen, so one attempt finishes before the
            // next begins.
            for (int i = 0; i < 8; i++)
            {
                foreach (var a in new[] { "home", "tap SETTINGS", i % 2 == 0 ? "tap Support" : "tap About" }) Phone.Do(a);
                Assert.True(Phone.WaitFor(() => !Phone.Screen().Contains(" Refreshing")));
            }
            Assert.Contains("- TextView \"Empty\"", Do("home", "tap CATEGORIES"));

            // So does a reply that is no category list, such as a network's sign-in page.
            using (SignInPage(Server.Url, path => true))
            {
                // The predicate accepts every path, so each request gets the sign-in page until
                // the using block disposes it.
                Assert.Contains("- TextView \"Empty\"", Do("tap SETTINGS", "tap Support", "home", "tap CATEGORIES"));
            }
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void FavouritesAreListedOpenedAndDeletedInBothDrawers()
        {
            Register();
            foreach (var f in new[] { "Aldenmoor High School|", "Events|/category/events/", "Campus|/category/campus/" })
                Exec("INSERT INTO tbl_MobUserFavorites (IMEI, SchoolURL, FavoriteArticleName, FavoriteArticleURL) SELECT IMEI, SchoolURL, @p0, SchoolURL || @p1 FROM tbl_MobUserNotification",
                     f.Split('|'));

            // The adapter's drawer on the topics screen.
            Do("tap rlNotifyMe", "tap btnAllow", "home", "tap FAVORITES", "tap Delete");
            Assert.Equal("ActivityNotificationTopics", Current);
            Assert.Empty(Phone.Crashes);
            // Deleting from the topics screen sends exactly one deletion to the server, removes
            // the item from the list and leaves two local rows.
            Assert.Equal(Aldenmoor, Server.Store.FavoriteDeletions.Single().FavoriteArticleURL);
            Assert.Null(Phone.FindView<Android.Widget.TextView>("Aldenmoor High School"));
            Assert.Equal(2, Query("SELECT * FROM tbl_MobUserFavorites").Rows.Count);

            // The hand-built drawer of ActivityNotification.
            Do("back", "home", "tap FAVORITES", "tap Delete");
            // The second deletion, made from ActivityNotification's drawer, removes Events and
            // leaves only Campus.
            Assert.Equal(Aldenmoor + "/category/events/", Server.Store.FavoriteDeletions[1].FavoriteArticleURL);
            Assert.Equal("Campus", Query("SELECT FavoriteArticleName FROM tbl_MobUserFavorites").Rows.Cast<DataRow>().Single()[0]);
            Assert.Null(Phone.FindView("Events"));
            Do("tap Campus");
            Assert.Equal(Reader(Aldenmoor + "/category/campus/", "0"), Page);
        }

        [Fact]
        public void TextSizeIsSavedAndTheReadingScreenOpensAtIt()
        {
            Register();
            // The seek bar's positions map onto [-2,-1,0,1,2,3,4]. Position 5 gives 3, and that
            // value is saved both on the server and in tbl_MobUserProfile.
            Do("home", "tap SETTINGS", "seek seekBarTextSize 5");
            Assert.Equal(3, Server.Store.Profiles[Imei].DisplayTextSize);
            Assert.Equal("3", Query("SELECT DisplayTextSize FROM tbl_MobUserProfile").Rows[0][0].ToString());

            // Another screen with a hand-built drawer shows and uses the stored size.
            string screen = Do("tap Edit Notifications", "home", "tap SETTINGS");
            Assert.Contains("seekBarTextSize ComboSeekBar 5/6 [-2,-1,0,1,2,3,4] = 3", screen);
            Do("tap HOME");
            Assert.Equal(Reader(Aldenmoor, "3"), Page);

            // Position 1 maps to -1. Because this is done from the reading screen's drawer, the
            // page reloads at once with size=-1.
            Do("home", "tap SETTINGS", "seek seekBarTextSize 1");
            Assert.Equal(-1, Server.Store.Profiles[Imei].DisplayTextSize);
            Assert.Equal("-1", Query("SELECT DisplayTextSize FROM tbl_MobUserProfile").Rows[0][0].ToString());
            Assert.Equal(Reader(Aldenmoor, "-1"), Page);
        }

        [Fact]
        public void ShareOffersTheAppsLinkFromBothDrawers()
        {
            var settings = new SH101Settings();
            // Share opens the system chooser; its subject and text come from SH101Settings.
            string expected = "system screen: android.intent.action.CHOOSER\ntitle: Share via\nintent: android.intent.action.SEND text/plain\n" +
                "android.intent.extra.SUBJECT: " + settings.AppSharingTitle + "\nandroid.intent.extra.TEXT: " + settings.AppSharingLink;
            Register();
            Assert.Equal(expected, Do("home", "tap SETTINGS", "tap Share this App"));
            // Back and HOME reach ActivityWebView, so the second Share goes through the adapter's
            // drawer.
            Do("back", "tap HOME");
            Assert.Equal("ActivityWebView", Current);
            Assert.Equal(expected, Do("home", "tap SETTINGS", "tap Share this App"));
        }

        [Fact]
        public void ResetForgetsTheDeviceAndStartsAgainAsANewUser()
        {
            Register();
            string imei = Imei;
            string logo = Path.Combine(DataDir, "Documents", "client_logo.png");
            Assert.True(File.Exists(logo));
            // The first OK confirms the reset and the second dismisses the "Reset Complete"
            // dialog.
            Do("home", "tap SETTINGS", "tap Reset Settings", "dialog OK", "dialog OK");
            Assert.Equal("ActivityWelcome", Current);
            Assert.Equal(imei, Server.Store.Resets.Single());
            Assert.Empty(Server.Store.Registrations);
            Assert.Equal(0, Query("SELECT * FROM tbl_MobUserNotification").Rows.Count);
            Assert.False(File.Exists(logo));

            // From the reading screen's drawer.
            Do("tap Get started", "tap Aldenmoor High School", "home", "tap HOME", "home", "tap SETTINGS", "tap Reset Settings", "dialog OK", "dialog OK");
            Assert.Equal("ActivityWelcome", Current);
            Assert.Equal(2, Server.Store.Resets.Count);
            Assert.Empty(Server.Store.Registrations);
            Assert.Equal(0, Query("SELECT * FROM tbl_MobUserNotification").Rows.Count);
            Assert.False(File.Exists(logo));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void ResetSucceedsOnAServerRestartedOnTheSameData()
        {
            Register();
            // Server.Url and Server.Store.File are read from the disposed server before it is
            // replaced. The new server therefore starts on the same URL and the same store file.
            Phone.Quit();
            Server.Dispose();
            Server = SchoolServer.Start(Server.Url, Server.Store.File);
            Start();
            // The app still holds its registration, so it opens straight onto the reading screen.
            Assert.Equal("ActivityWebView", Current);
            Assert.Contains("Reset Complete", Do("home", "tap SETTINGS", "tap Reset Settings", "dialog OK"));
            Do("dialog OK");
            Assert.Equal("ActivityWelcome", Current);
            Assert.Equal(0, Query("SELECT * FROM tbl_MobUserNotification").Rows.Count);
        }
    }
}
