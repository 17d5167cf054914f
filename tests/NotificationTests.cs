/*
 * The notification prompt (ActivityNotification: Allow, Don't allow, Maybe later, Back) and the
 * topics screen (ActivityNotificationTopics) driven on the phone against the server replacement.
 */
namespace SOLRANOR.Tests
{
    using System.Data;
    using Android.StandIn;
    using SOLRANOR.Server;
    using Xunit;

    /// <summary>
    /// The tests start from Register or Allow, so each one begins with Aldenmoor registered on a
    /// fresh phone.
    /// </summary>
    public class NotificationTests : PhoneTest
    {
        /// <summary>
        /// The full dialog text, including its OK button, is matched with Contains against the
        /// screen dump.
        /// </summary>
        const string NoInternet = "[dialog] Error: No internet connection. Make sure wifi or cellular data is turned on, then try again [OK]";

        /// <summary>The device's active registration row on the phone.</summary>
        DataRow Row() => Query("SELECT * FROM tbl_MobUserNotification WHERE Active = 1").Rows[0];

        /// <summary>
        /// Row() is read anew on each use and throws when the phone has no active row.
        /// </summary>
        string Imei => Row()["IMEI"].ToString();

        /// <summary>A registered device with an FCM token, after "Notify me" → Allow.</summary>
        string Allow()
        {
            // The token is set before Allow, so the registration sent on Allow can carry it.
            Register();
            return Do("token tok-1", "tap rlNotifyMe", "tap btnAllow");
        }

        List<CategoryChoice> ServerCategories()
        {
            // The lock is held so the list is not read while the server is writing to it.
            lock (Server.Store) return Server.Store.Categories.Where(c => c.IMEI == Imei).ToList();
        }

        /// <summary>
        /// This relies on the dump placing the label line directly above its CheckBox line, marked
        /// [x] when ticked.
        /// </summary>
        static bool Ticked(string screen, string label) => screen.Contains("\"" + label + "\"\n- CheckBox [x]");

        [Fact]
        public void AllowRegistersTheTokenAndOpensTheTopics()
        {
            // With no categories stored yet, the topics screen downloads them.
            Register();
            // An empty tbl_Category makes the topics screen download the list from the school's
            // site.
            Exec("DELETE FROM tbl_Category");
            Do("token tok-1", "tap rlNotifyMe", "tap btnAllow");
            // The download runs in the background, so the test waits for the first label to
            // appear.
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("\"Campus\"")));
            string screen = Phone.Screen();
            Assert.Equal("ActivityNotificationTopics", Current);
            Assert.Contains("\"Campus\"", screen);
            Assert.Contains("\"Sports & Clubs\"", screen);
            Assert.Contains("\"Events\"", screen);
            // The site serves "Uncategorized" (see ServerTests), but the topics screen leaves it
            // out.
            Assert.DoesNotContain("Uncategorized", screen);
            // No saved choice yet, so nothing is ticked.
            Assert.False(Ticked(screen, "Campus") || Ticked(screen, "Events"));

            DataRow row = Row();
            Assert.Equal(1, Convert.ToInt32(row["IsNotification"]));
            Assert.Equal(Aldenmoor, row["SchoolURL"]);
            lock (Server.Store)
            {
                // The server keeps the FCM token keyed by the device's IMEI.
                Assert.Equal("tok-1", Server.Store.Tokens[Imei]);
                Registration reg = Server.Store.Registrations.Single(r => r.IMEI == Imei);
                Assert.True(reg.IsNotification && reg.Active);
            }

            Assert.Contains("[dialog] Alert: Please select Category [Ok]", Do("tap btnSave"));
            // A Save with nothing ticked sends nothing to the server.
            Assert.Empty(ServerCategories());
            Do("dialog Ok", "back");
            Assert.Equal("ActivityNotification", Current);
        }

        /// <summary>Allow, then ticks Sports &amp; Clubs and Events and saves; returns the screen.</summary>
        string SaveTwo()
        {
            Allow();
            Do("check Sports & Clubs", "check Events");
            // The server answers nothing while the test holds its Store; the screen goes on meanwhile.
            lock (Server.Store)
            {
                // While the test holds the Store lock, the server cannot answer the save request.
                Phone.Do("tap btnSave");
                // HttpInFlight above zero shows the request has left the app and is waiting.
                Assert.True(Phone.WaitFor(() => Host.HttpInFlight > 0));
                Task<string> screen = Task.Run(() => Phone.Screen());
                // The screen is read on another task with a 5-second limit. This proves the UI
                // thread is not blocked by the pending request and is showing the spinner.
                Assert.True(screen.Wait(5000) && screen.Result.Contains(" Refreshing"));
            }
            // Leaving the lock lets the server answer, and "wait" returns the result dialog.
            return Do("wait");
        }

        /// <summary>From the reading screen's drawer: Edit Notifications.</summary>
        string EditNotifications() => Do("home", "tap SETTINGS", "tap Edit Notifications");

        [Fact]
        public void SavedCategoriesAreSentStoredAndComeBackTicked()
        {
            // SaveTwo ticks the two categories and returns the screen once the server has
            // answered.
            Assert.Contains("[dialog] Categories saved successfully [OK]", SaveTwo());
            string id = Row()["MobUserNotification_ID"].ToString();
            // The ticked categories arrive as IDs 4 and 5, in any order.
            Assert.Equal(new[] { 4, 5 }, ServerCategories().Select(c => c.CategoryID).OrderBy(x => x));
            // The names are sent as the site gives them, with the HTML entity kept.
            Assert.Equal(new[] { "Sports &amp; Clubs", "Events" }, ServerCategories().OrderBy(c => c.CategoryID).Select(c => c.CategoryName));
            // Each server row carries the ID of the phone's registration row.
            Assert.All(ServerCategories(), c => Assert.Equal(id, c.MobUserNotification_ID.ToString()));
            Assert.Equal(2, Query("SELECT * FROM tbl_MobUserNotificationCategory WHERE MobUserNotification_ID = " + id).Rows.Count);
            Do("dialog OK");
            // OK on the success dialog moves on to the reading screen.
            Assert.Equal("ActivityWebView", Current);

            EditNotifications();
            string screen = Do("tap rlNotifyMe", "tap btnAllow");
            Assert.Equal("ActivityNotificationTopics", Current);
            // The saved choice comes back ticked when the topics screen reopens.
            Assert.True(Ticked(screen, "Sports & Clubs") && Ticked(screen, "Events"));
            Assert.False(Ticked(screen, "Campus"));

            // Save replaces the earlier choice.
            Do("check Events", "tap btnSave");
            // After Events is unticked and saved, only 4 remains on both server and phone, so Save
            // replaces the earlier set.
            Assert.Equal(new[] { 4 }, ServerCategories().Select(c => c.CategoryID));
            Assert.Single(Query("SELECT * FROM tbl_MobUserNotificationCategory").Rows);
        }

        [Fact]
        public void DontAllowClearsTheCategories()
        {
            SaveTwo();
            Do("dialog OK");
            EditNotifications();
            // Don't allow removes the saved choice on both server and phone and turns
            // notifications off on both.
            Do("tap rlNotifyMe", "tap btnDontallow");
            Assert.Equal("ActivityNotification", Current);
            Assert.Empty(ServerCategories());
            Assert.Empty(Query("SELECT * FROM tbl_MobUserNotificationCategory").Rows);
            Assert.Equal(0, Convert.ToInt32(Row()["IsNotification"]));
            lock (Server.Store) Assert.False(Server.Store.Registrations.Single(r => r.IMEI == Imei).IsNotification);
        }

        [Fact]
        public void MaybeLaterAndBackGoOnToReading()
        {
            Register();
            // Maybe later skips the prompt without changing IsNotification.
            Do("tap Maybe later");
            Assert.Equal("ActivityWebView", Current);
            EditNotifications();
            Assert.Equal("ActivityNotification", Current);
            // Back from the prompt also goes on to reading, and IsNotification stays 0.
            Do("back");
            Assert.Equal("ActivityWebView", Current);
            Assert.Equal(0, Convert.ToInt32(Row()["IsNotification"]));
        }

        [Fact]
        public void ACategoryReplyThatIsNoListShowsNoCategoriesAndCrashesNothing()
        {
            // The app reaches the server through a front that answers the schools' category lists
            // with a network's sign-in page.
            string url = FreeUrl();
            // Requests for the category list get an HTML page; all others are passed on to the
            // server.
            using (SignInPage(url, path => path.EndsWith("wp-json/wp/v2/categories")))
            {
                // The app is pointed at the front, so every request the app makes goes through it.
                SH101Settings.ServerAddress = url;

                // The finder registers and ActivityNotification opens, each downloading the list.
                Register();
                // With no usable list, the CATEGORIES drawer shows "Empty".
                Assert.Contains("- TextView \"Empty\"", Do("home", "tap CATEGORIES"));
                Do("home", "token tok-1", "tap rlNotifyMe", "tap btnAllow");
                // The test waits for the spinner to stop, so the missing CheckBoxes are not just
                // an unfinished download.
                Assert.True(Phone.WaitFor(() => Current == "ActivityNotificationTopics" && !Phone.Screen().Contains(" Refreshing")));
                Assert.DoesNotContain("CheckBox", Phone.Screen());
            }
            // Nothing from the HTML reply is stored as categories.
            Assert.Empty(Query("SELECT * FROM tbl_Category").Rows);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void AllowWithTheServerStoppedShowsNoInternetAndStays()
        {
            Register();
            Do("token tok-1");
            // The server stops after the token is set, so the Allow request itself fails.
            Server.Stop();
            Assert.Contains(NoInternet, Do("tap rlNotifyMe", "tap btnAllow"));
            Assert.Equal("ActivityNotification", Current);
            // IsNotification stays 0 because the registration never reached the server.
            Assert.Equal(0, Convert.ToInt32(Row()["IsNotification"]));
        }
    }
}
