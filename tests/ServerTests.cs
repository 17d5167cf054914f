/*
 * Tests of the replacement of the app's servers (stubs/Server), each on its own server started
 * in-process on a free port, in the forms the app sends and parses.
 */
namespace SOLRANOR.Tests
{
    using System.Net;
    using System.Net.Http;
    using System.Text.Json.Nodes;
    using SOLRANOR.Server;
    using Xunit;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own server and HttpClient,
    /// both disposed afterwards.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; server.Url then gives the real address.
        /// </summary>
        readonly SchoolServer server = SchoolServer.Start("http://127.0.0.1:0/");
        readonly HttpClient http = new HttpClient();

        public void Dispose()
        {
            http.Dispose();
            server.Dispose();
        }

        string School(string slug) => server.Url + "schools/" + slug;

        /// <summary>
        /// GetStringAsync throws on an error status, so tests that expect 404 use Status instead.
        /// </summary>
        Task<string> Get(string path) => http.GetStringAsync(server.Url + path);

        /// <summary>
        /// All parameters travel in the query string with an empty body. The reply text is returned
        /// whatever the status.
        /// </summary>
        async Task<string> Post(string path) => await (await http.PostAsync(server.Url + path, null)).Content.ReadAsStringAsync();

        async Task<HttpStatusCode> Status(string path) => (await http.GetAsync(server.Url + path)).StatusCode;

        /// <summary>
        /// The SchoolURL is put in unescaped, as the app sends it. Active defaults to "1".
        /// </summary>
        Task<string> Register(string imei, string slug, string token = "", string active = "1") =>
            Post("api/InsertUserNotification?IMEI=" + imei + "&SchoolURL=" + School(slug) + "&IsNotification=1&Active=" + active + "&FCMREGKEY=" + token + "&AppID=1&AppType=1");

        [Fact]
        public async Task GeocoderGivesThePostalCodeOfTheNearestPlace()
        {
            JsonNode r = JsonNode.Parse(await Get("maps/api/geocode/json?latlng=52.1003,10.0012&key=K"));
            // Near 52.1,10.0 the first result is Aldenmoor, with postal code 48110.
            Assert.Equal("OK", (string)r["status"]);
            Assert.StartsWith("Aldenmoor", (string)r["results"][0]["formatted_address"]);
            JsonNode zip = r["results"][0]["address_components"].AsArray().First(c => c["types"].ToJsonString().Contains("postal_code"));
            Assert.Equal("48110", (string)zip["short_name"]);
            // A latlng with four comma-separated parts is still answered, here with postal code
            // 48131.
            Assert.Contains("48131", await Get("maps/api/geocode/json?latlng=52,299,10,301&key=K"));
            // A position with no nearby place gives ZERO_RESULTS. A non-numeric latlng gives
            // INVALID_REQUEST.
            Assert.Equal("ZERO_RESULTS", (string)JsonNode.Parse(await Get("maps/api/geocode/json?latlng=10.0,10.0&key=K"))["status"]);
            Assert.Equal("INVALID_REQUEST", (string)JsonNode.Parse(await Get("maps/api/geocode/json?latlng=north&key=K"))["status"]);
        }

        [Fact]
        public async Task SchoolsOfAPostalCodeAreThoseWithinTheRadiusNearestFirst()
        {
            JsonArray schools = JsonNode.Parse(await Get("api/GetSchoolByLocation?ZipCode=48110&Radius=25")).AsArray();
            // At radius 25, postal code 48110 has two schools, nearest first.
            Assert.Equal(new[] { School("aldenmoor-high"), School("brackwater-academy") }, schools.Select(s => (string)s["SchoolURL"]));
            Assert.Equal(new[] { "Aldenmoor High School", "Brackwater Academy" }, schools.Select(s => (string)s["SchoolName"]));
            // A school without a suffix gets an empty string, not null.
            Assert.Equal(new[] { "", "Upper School" }, schools.Select(s => (string)s["SchoolSuffix"]));
            // Widening the radius to 40 adds a third school.
            Assert.Equal(3, JsonNode.Parse(await Get("api/GetSchoolByLocation?ZipCode=48110&Radius=40")).AsArray().Count);
            // A postal code with no school, an unknown code and a missing ZipCode all give an
            // empty JSON array, not an error.
            Assert.Equal("[]", await Get("api/GetSchoolByLocation?ZipCode=59210&Radius=25"));
            Assert.Equal("[]", await Get("api/GetSchoolByLocation?ZipCode=00000&Radius=25"));
            Assert.Equal("[]", await Get("api/GetSchoolByLocation?Radius=25"));
        }

        [Fact]
        public async Task LogoAddressLeadsToAPng()
        {
            string reply = await Get("api/GetSchoolLogo?SchoolURL=" + School("cindervale"));
            // The logo address comes back as a JSON string, and Trim strips its quotes before the
            // download.
            Assert.Equal("\"" + School("cindervale") + "/logo.png\"", reply);
            byte[] png = await http.GetByteArrayAsync(reply.Trim('"'));
            // The first 16 bytes of the download must match this fixed sequence exactly.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }, png.Take(16));
            // An unknown school gives "0", and its logo path gives 404.
            Assert.Equal("0", await Get("api/GetSchoolLogo?SchoolURL=" + School("nowhere")));
            Assert.Equal(HttpStatusCode.NotFound, await Status("schools/nowhere/logo.png"));
        }

        [Fact]
        public async Task RegistrationKeepsTheTokenThatUpdateFcmReplaces()
        {
            Assert.Equal("1", await Register("dev1", "aldenmoor-high", "tokA"));
            // The second call for dev1 sends an empty token and another school.
            Assert.Equal("1", await Register("dev1", "cindervale"));
            Assert.Equal("1", await Register("dev2", "cindervale", "tokC"));
            // An unknown school or an empty IMEI is refused with "0".
            Assert.Equal("0", await Register("dev1", "nowhere"));
            Assert.Equal("0", await Register("", "cindervale"));
            // Registering dev1 at cindervale leaves its earlier Aldenmoor row inactive.
            Assert.Equal(new[] { false, true }, server.Store.Registrations.Where(r => r.IMEI == "dev1").Select(r => r.Active));
            // The empty token of the second call did not overwrite tokA.
            Assert.Equal("tokA", server.Store.Tokens["dev1"]);

            // "1" means the old token was found and replaced.
            Assert.Equal("1", await Post("api/UpdateFCM?OldFCMREGKEY=tokA&NewFCMREGKEY=tokB"));
            Assert.Equal("tokB", server.Store.Tokens["dev1"]);
            // "-2" is returned once tokA is no longer held by any device.
            Assert.Equal("-2", await Post("api/UpdateFCM?OldFCMREGKEY=tokA&NewFCMREGKEY=tokD"));
            // "3" is returned when the new token equals the old one.
            Assert.Equal("3", await Post("api/UpdateFCM?OldFCMREGKEY=tokB&NewFCMREGKEY=tokB"));
            // "-1" is returned because tokC is already held by dev2.
            Assert.Equal("-1", await Post("api/UpdateFCM?OldFCMREGKEY=tokB&NewFCMREGKEY=tokC"));
            Assert.Equal("0", await Post("api/UpdateFCM?OldFCMREGKEY=tokB&NewFCMREGKEY="));
            // None of the refused calls changed dev1's token.
            Assert.Equal("tokB", server.Store.Tokens["dev1"]);
        }

        [Fact]
        public async Task CategoriesOfARegisteredSchoolAreChosenAndCleared()
        {
            await Register("dev1", "aldenmoor-high");
            string add = "api/InsertUserNotificationCategory?MobUserNotification_ID=0&CategoryID={0}&CategoryName={1}&IMEI={2}&SchoolURL=" + School("aldenmoor-high") + "&AppID=1";
            // The name is escaped so that & and ; survive the query string. The server stores the
            // decoded text, entity included.
            Assert.Equal("1", await Post(string.Format(add, 4, Uri.EscapeDataString("Sports &amp; Clubs"), "dev1")));
            Assert.Equal("1", await Post(string.Format(add, 5, "Events", "dev1")));
            Assert.Equal(new[] { "Sports &amp; Clubs", "Events" }, server.Store.Categories.Select(c => c.CategoryName));
            // Category 99 is refused with "0", and so is dev9, which is not registered.
            Assert.Equal("0", await Post(string.Format(add, 99, "Nothing", "dev1")));
            Assert.Equal("0", await Post(string.Format(add, 4, "Sports", "dev9")));

            string clear = "api/DeleteUserNotificationCategory?_MobUserNotification_ID=0&IMEI={0}&SchoolURL=" + School("aldenmoor-high") + "&AppID=1";
            Assert.Equal("1", await Post(string.Format(clear, "dev1")));
            Assert.Empty(server.Store.Categories);
            // Clearing twice still gives "1". Only an unregistered device gives "0".
            Assert.Equal("1", await Post(string.Format(clear, "dev1")));
            Assert.Equal("0", await Post(string.Format(clear, "dev9")));
        }

        [Fact]
        public async Task ProfileFavouriteDeletionAndResetConcernAKnownDevice()
        {
            Assert.Equal("1", await Post("api/InsertUserProfile?IMEI=dev1&DisplayTextSize=-2&IsAutoRefresh=0&AppID=1"));
            // A text size of -2 is accepted and stored.
            Assert.Equal(-2, server.Store.Profiles["dev1"].DisplayTextSize);
            // Size 6, an empty IMEI and AppID 7 are each refused.
            Assert.Equal("0", await Post("api/InsertUserProfile?IMEI=dev1&DisplayTextSize=6&IsAutoRefresh=0&AppID=1"));
            Assert.Equal("0", await Post("api/InsertUserProfile?IMEI=&DisplayTextSize=1&IsAutoRefresh=0&AppID=1"));
            Assert.Equal("0", await Post("api/InsertUserProfile?IMEI=dev1&DisplayTextSize=1&IsAutoRefresh=0&AppID=7"));

            // The article URL has its own ? and &, so it is escaped to arrive as one value.
            string article = School("brackwater-academy") + "/term-dates?p=1&x=2";
            Assert.Equal("1", await Post("api/DeleteUserFavorites?IMEI=dev1&FavoriteArticleURL=" + Uri.EscapeDataString(article) + "&AppID=1"));
            Assert.Equal(article, server.Store.FavoriteDeletions.Single().FavoriteArticleURL);
            // dev9 has no profile or registration, so the deletion is refused.
            Assert.Equal("0", await Post("api/DeleteUserFavorites?IMEI=dev9&FavoriteArticleURL=" + Uri.EscapeDataString(article) + "&AppID=1"));

            await Register("dev1", "cindervale", "tokR");
            // Reset removes the device's registrations, profile and token, and records the IMEI in
            // Resets.
            Assert.Equal("1", await Post("api/ResetMobUser?IMEI=dev1&AppID=1"));
            Assert.Empty(server.Store.Registrations);
            Assert.Empty(server.Store.Profiles);
            Assert.Empty(server.Store.Tokens);
            Assert.Equal(new[] { "dev1" }, server.Store.Resets);
            // After the reset dev1 is unknown, so a second reset gives "0".
            Assert.Equal("0", await Post("api/ResetMobUser?IMEI=dev1&AppID=1"));
        }

        [Fact]
        public async Task NotificationStatisticsMergeByGuid()
        {
            string update = "api/UpdateNotification?Id=1&SuccessMsg={0}&IsSend=1&IsReached=1&IsOpened={1}&IsDismissed=&ReachedTime={2}&OpenedTime={3}&DismissedTime=&guid={4}";
            // %25 decodes to %, so the stored message is "Sent 100%".
            Assert.Equal("1", await Post(string.Format(update, "Sent 100%25", "", "2024-05-01 10:20:30", "", "g1")));
            // This update leaves SuccessMsg and ReachedTime empty. The stat for g1 keeps the
            // earlier values and adds the opened ones.
            Assert.Equal("1", await Post(string.Format(update, "", "1", "", "2024-05-01 11:00:00", "g1")));
            NotificationStat s = server.Store.Statistics["g1"];
            Assert.Equal(("Sent 100%", "1", "2024-05-01 10:20:30", "2024-05-01 11:00:00"), (s.SuccessMsg, s.IsOpened, s.ReachedTime, s.OpenedTime));
            // An update with no guid is refused.
            Assert.Equal("0", await Post(string.Format(update, "x", "1", "", "", "")));
        }

        [Fact]
        public async Task ReaderRendersSchoolPagesAtTheTextSize()
        {
            string page = await Get("reader?url=" + School("aldenmoor-high") + "/sports-day&size=2");
            Assert.Contains("<title>Sports Day moves to June</title>", page);
            // Size 2 renders at 125%, and size -2 below at 75%.
            Assert.Contains("font-size:125%", page);
            Assert.Contains("first Friday of June", page);
            string home = await Get("reader?url=" + School("aldenmoor-high") + "&size=-2");
            Assert.Contains("font-size:75%", home);
            // Links on the page are rewritten to go back through the reader at the same size, with
            // & written as &amp;.
            Assert.Contains("reader?url=" + School("aldenmoor-high") + "/new-library&amp;size=-2", home);
            Assert.Contains("The new library opens", await Get("reader?url=" + School("aldenmoor-high") + "/category/campus/&size=0"));
            // An article the school lacks gives 404, and so does a URL outside this server's
            // schools.
            Assert.Equal(HttpStatusCode.NotFound, await Status("reader?url=" + School("aldenmoor-high") + "/no-such-article&size=0"));
            Assert.Equal(HttpStatusCode.NotFound, await Status("reader?url=http://elsewhere.test/schools/aldenmoor-high&size=0"));
        }

        [Fact]
        public async Task SchoolSitesServeCategoriesPagesAndArticles()
        {
            JsonArray categories = JsonNode.Parse(await Get("schools/brackwater-academy/wp-json/wp/v2/categories")).AsArray();
            // The list includes "Uncategorized", which the app's topics screen leaves out.
            Assert.Contains(categories, c => (string)c["name"] == "Uncategorized");
            JsonNode arts = categories.Single(c => (int)c["id"] == 8);
            // Category 8 carries the name with its HTML entity, its link under the school's site
            // and its slug.
            Assert.Equal(("Arts &amp; Music", School("brackwater-academy") + "/category/arts-music/", "arts-music"), ((string)arts["name"], (string)arts["link"], (string)arts["slug"]));
            string category = await Get("schools/brackwater-academy/category/arts-music/");
            Assert.Contains("Spring concert tickets", category);
            // A category page lists only that category's articles.
            Assert.DoesNotContain("Term dates", category);
            Assert.Contains("Tickets for the spring concert", await Get("schools/brackwater-academy/spring-concert"));
            // The "app" path answers with a page that names SOLRANOR.
            Assert.Contains("SOLRANOR", await Get("app"));
            // An unknown school, an unknown category and an unknown article each give 404.
            Assert.Equal(HttpStatusCode.NotFound, await Status("schools/nowhere/wp-json/wp/v2/categories"));
            Assert.Equal(HttpStatusCode.NotFound, await Status("schools/brackwater-academy/category/nothing/"));
            Assert.Equal(HttpStatusCode.NotFound, await Status("schools/brackwater-academy/no-such-article"));
        }
    }
}
