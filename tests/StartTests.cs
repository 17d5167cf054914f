/*
 * Start-up (ActivitySplash), token changes (MyFirebaseIIDService) and push messages
 * (MyFirebaseMessagingService, GcmBroadcastReceiver) with their statistics, driven through the phone.
 */
namespace SOLRANOR.Tests
{
    using System.Linq;
    using Android.Content;
    using Android.StandIn;
    using Xamarin.Essentials;
    using Xunit;

    /// <summary>
    /// Each test drives the app through the phone members it gets from PhoneTest, then checks the
    /// outcome in four places: the screen, the preferences, the app's SQLite database and the
    /// server's store.
    /// </summary>
    public class StartTests : PhoneTest
    {
        /// <summary>
        /// This is null when no view named "webView" is found, so the EndsWith checks then fail
        /// instead of throwing.
        /// </summary>
        string WebViewUrl => Phone.FindView<Android.Webkit.WebView>("webView")?.Url;

        /// <summary>
        /// Reads key "fcm_key" from the preferences file "fcm_token" and gives an empty string when
        /// it is absent.
        /// </summary>
        string Token => Preferences.Get("fcm_key", "", "fcm_token");

        string DeviceId => Preferences.Get("Device_Unique_Id", "");

        /// <summary>
        /// Takes the same lock on Server.Store that every other read of the store in these tests
        /// takes.
        /// </summary>
        string DeviceToken { get { lock (Server.Store) return Server.Store.Tokens[DeviceId]; } }

        [Fact]
        public void FirstStartCreatesTheDatabaseAndLandsOnTheWelcomeScreen()
        {
            // On a first launch the screen text from Start must show a permission request before
            // the app goes any further.
            Assert.Contains("permission request", Start());
            Do("grant");
            Assert.Equal(new[] { "ActivityWelcome" }, Phone.Stack);
            Assert.Contains("Get started", Phone.Screen());
            Assert.Matches("^[0-9a-f-]{36}$", DeviceId);
            var tables = new List<string>();
            // Polls until the statistics table exists and re-reads the table list on each pass, so
            // tables holds the latest list when the wait ends.
            Phone.WaitFor(() => (tables = Query("SELECT name FROM sqlite_master WHERE type = 'table'").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList()).Contains("tbl_MobNotificationStaticstics"));
            foreach (var t in new[] { "tbl_MobUserProfile", "tbl_MobUserNotification", "tbl_MobUserNotificationCategory", "tbl_MobUserFavorites",
                                      "tbl_Category", "tbl_PushNotificationStatus", "tbl_PushNotification", "tbl_MobNotificationStaticstics" })
                Assert.Contains(t, tables);
            Assert.Contains("select_content item_id=splash_screen item_name=start_app content_type=button", Phone.Analytics);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void DenyShowsTheRationaleWhoseCancelGoesOnToTheWelcomeScreen()
        {
            Start();
            // Denying the permission opens a rationale dialog and leaves the app on
            // ActivitySplash.
            Assert.Contains("[dialog] Permissions Needed", Do("deny"));
            Assert.Equal("ActivitySplash", Current);
            Do("dialog Request Permissions");
            Assert.NotNull(Phone.PermissionRequest);
            // Denying a second time and then choosing Cancel still moves on to the welcome screen.
            Do("deny", "dialog Cancel");
            Assert.Equal(new[] { "ActivityWelcome" }, Phone.Stack);
        }

        [Fact]
        public void RegisteredDeviceReadsItsSchoolAtItsTextSizeAndOpensLinkedArticles()
        {
            Register();
            // This profile row is keyed by the device id, and its DisplayTextSize of 2 is the
            // value that appears as size=2 in the web view URL.
            Exec("INSERT INTO tbl_MobUserProfile (IMEI, DisplayTextSize, IsAutoRefresh) VALUES (@p0, 2, 0)", DeviceId);
            Start();
            Assert.Equal("ActivityWebView", Current);
            Assert.EndsWith("url=" + Aldenmoor + "&size=2", WebViewUrl);

            // The deep link's path, chess-club, is appended to the school URL, and the size
            // parameter is kept.
            Do("link dalleno://com.dalleno.dalleno/chess-club");
            Assert.EndsWith("url=" + Aldenmoor + "/chess-club&size=2", WebViewUrl);
            Assert.Contains("Chess club wins the county cup", Phone.Screen());

            // Launching with a "Parmalink" extra of new-library loads the same kind of URL as a
            // deep link, /new-library&size=2.
            Host.Launch(new Intent(Host.Application, Host.LauncherActivity).PutExtra("Parmalink", "new-library"));
            // The launch does not go through Do, so the test waits for the phone to go idle before
            // reading the view.
            Phone.WaitIdle();
            Assert.EndsWith("url=" + Aldenmoor + "/new-library&size=2", WebViewUrl);
            Assert.Contains("The new library opens", Phone.Screen());
        }

        [Fact]
        public void TokenChangeReachesTheServerAndWithTheServerDownIsSentAtTheNextStart()
        {
            Register();
            Do("tap Notify me", "tap Allow");
            var first = Token;
            Assert.NotEqual("", first);
            Assert.Equal(first, DeviceToken);

            Do("token tok-2");
            Assert.Equal("tok-2", DeviceToken);
            Assert.Equal("tok-2", Token);

            var up = SH101Settings.ServerAddress;
            // Pointing the settings at an unused URL makes the upload of tok-3 fail, and restoring
            // the address at once lets the next Start reach the server.
            SH101Settings.ServerAddress = FreeUrl();
            Do("token tok-3");
            SH101Settings.ServerAddress = up;
            Assert.Equal("tok-2", DeviceToken);
            // After the failed upload, the new token is stored locally and the token the server
            // still holds is kept under FcmOld.
            Assert.Equal("tok-2", Preferences.Get("FcmOld", ""));
            Assert.Equal("tok-3", Token);

            Start();
            Assert.True(Phone.WaitFor(() => DeviceToken == "tok-3"));
            // At the next start the pending token is sent, and FcmOld is cleared only after that.
            Assert.True(Phone.WaitFor(() => Preferences.Get("FcmOld", "") == ""));
        }

        [Fact]
        public void PushIsShownItsTapOpensItsArticleAndItsRowIsUploadedAtTheNextStart()
        {
            Reading();
            Do("push Chess | Club news | chess-club | g-1", "push Library | Now open | new-library | g-2");
            Assert.Equal(new[] { "Chess | Club news", "Library | Now open" }, Phone.Notifications.Select(n => n.ToString()));
            // Both pushes are recorded with IsReached = 1 as they arrive, before either one is
            // tapped.
            Assert.Equal(2, Query("SELECT * FROM tbl_MobNotificationStaticstics WHERE IsReached = 1 AND GUID IN ('g-1', 'g-2')").Rows.Count);

            Do("open notification 1");
            Assert.Equal("ActivityWebView", Current);
            Assert.EndsWith("url=" + Aldenmoor + "/chess-club&size=0", WebViewUrl);
            Assert.Single(Phone.Notifications);
            Assert.Equal("1", Query("SELECT IsOpened FROM tbl_MobNotificationStaticstics WHERE GUID = 'g-1'").Rows[0][0].ToString());
            // The unopened row reads as "" because ToString on a database null gives an empty
            // string.
            Assert.Equal("", Query("SELECT IsOpened FROM tbl_MobNotificationStaticstics WHERE GUID = 'g-2'").Rows[0][0].ToString());

            Start();
            Assert.True(Phone.WaitFor(() => { lock (Server.Store) return Server.Store.Statistics.Count == 2; }));
            lock (Server.Store)
            {
                Assert.Equal(("1", "1"), (Server.Store.Statistics["g-1"].IsReached, Server.Store.Statistics["g-1"].IsOpened));
                // g-2 reaches the server as reached but with a null IsOpened.
                Assert.Equal(("1", null), (Server.Store.Statistics["g-2"].IsReached, Server.Store.Statistics["g-2"].IsOpened));
            }
            Phone.WaitIdle();
            // After the upload only g-1 is gone from the local table, so the unopened g-2 row
            // stays on the phone.
            Assert.Equal(new[] { "g-2" }, Query("SELECT GUID FROM tbl_MobNotificationStaticstics").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
        }
    }
}
