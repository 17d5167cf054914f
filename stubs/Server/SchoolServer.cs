/*
 * Stands in for the servers the app calls, on 127.0.0.1: the app's web service (api/...), the
 * reverse geocoder (maps/api/geocode/json), the article reader (reader), the schools' own sites
 * (schools/<slug>/...) and the app's page (app). It answers from schools.json and from what the app
 * has sent, kept in Store (and in its file, if it has one), and logs each request it handles to standard error.
 */
namespace SOLRANOR.Server
{
    using System.Globalization;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using Microsoft.Extensions.Hosting;

    public class SchoolServer : IDisposable
    {
        /// <summary>Nearest place the geocoder names, in kilometres.</summary>
        const double GeocodeReach = 20;

        static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly byte[] Logo = Pages.BlankPng(64);

        readonly WebApplication app;
        readonly SchoolData data;
        bool stopped;

        /// <summary>The address the server listens on, ending in "/".</summary>
        public string Url { get; }

        public Store Store { get; }

        SchoolServer(string url, string storeFile)
        {
            Store = Store.Load(storeFile);
            data = SchoolData.Load(Path.Combine(AppContext.BaseDirectory, "schools.json"));
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseKestrelCore().UseUrls(url);
            builder.Services.AddRoutingCore();
            builder.Services.AddSingleton<IHostLifetime, HostedLifetime>();
            app = builder.Build();
            app.Use(async (context, next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                HttpRequest r = context.Request;
                if (HttpMethods.IsPost(r.Method))
                {
                    lock (Store)
                    {
                        Store.Save();
                    }
                }
                Console.Error.WriteLine(r.Method + " " + r.Path + r.QueryString + " " + context.Response.StatusCode);
            });

            app.MapGet("maps/api/geocode/json", Geocode);
            app.MapGet("api/GetSchoolByLocation", SchoolsByLocation);
            app.MapGet("api/GetSchoolLogo", SchoolLogo);
            app.MapPost("api/InsertUserNotification", InsertUserNotification);
            app.MapPost("api/InsertUserProfile", InsertUserProfile);
            app.MapPost("api/InsertUserNotificationCategory", InsertUserNotificationCategory);
            app.MapPost("api/DeleteUserNotificationCategory", DeleteUserNotificationCategory);
            app.MapPost("api/DeleteUserFavorites", DeleteUserFavorites);
            app.MapPost("api/ResetMobUser", ResetMobUser);
            app.MapPost("api/UpdateFCM", UpdateFcm);
            app.MapPost("api/UpdateNotification", UpdateNotification);
            app.MapGet("reader", Reader);
            app.MapGet("schools/{slug}/{**path}", Site);
            app.MapGet("app", AppPage);

            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Urls.First().TrimEnd('/') + "/";
        }

        /// <summary>
        /// Starts the server on url (for example "http://127.0.0.1:0/" for a free port) and returns
        /// once it listens. With a storeFile, the Store is read from it and written to it after each post.
        /// </summary>
        public static SchoolServer Start(string url, string storeFile = null)
        {
            return new SchoolServer(url, storeFile);
        }

        public void Stop()
        {
            if (!stopped)
            {
                stopped = true;
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        #region geocoder and school lookup
        /// <summary>
        /// Google-geocoder-shaped answer naming the known place nearest to latlng.
        /// </summary>
        IResult Geocode(HttpRequest req)
        {
            // The key parameter is read but never checked, so any key or none is accepted; the
            // Google geocoding service refuses a request without a valid key and answers
            // REQUEST_DENIED.
            string[] n = Query(req, "latlng", "key")["latlng"].Split(',');
            // A culture with a decimal comma writes "52,1,10,2".
            if (n.Length == 4)
            {
                n = new[] { n[0] + "." + n[1], n[2] + "." + n[3] };
            }
            if (n.Length != 2 || !double.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                || !double.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng)
                || Math.Abs(lat) > 90 || Math.Abs(lng) > 180)
            {
                return Json(new { results = new object[0], status = "INVALID_REQUEST" });
            }
            Place place = data.Places.OrderBy(p => SchoolData.Distance(lat, lng, p.Lat, p.Lng)).First();
            if (SchoolData.Distance(lat, lng, place.Lat, place.Lng) > GeocodeReach)
            {
                return Json(new { results = new object[0], status = "ZERO_RESULTS" });
            }
            var components = new[]
            {
                new { long_name = place.Name, short_name = place.Name, types = new[] { "locality", "political" } },
                new { long_name = data.Region, short_name = data.RegionCode, types = new[] { "administrative_area_level_1", "political" } },
                new { long_name = data.Country, short_name = data.CountryCode, types = new[] { "country", "political" } },
                new { long_name = place.PostalCode, short_name = place.PostalCode, types = new[] { "postal_code" } },
            };
            string address = place.Name + ", " + data.RegionCode + " " + place.PostalCode + ", " + data.Country;
            return Json(new { results = new[] { new { formatted_address = address, address_components = components } }, status = "OK" });
        }

        /// <summary>
        /// The schools within Radius kilometres of the place of ZipCode, nearest first.
        /// </summary>
        IResult SchoolsByLocation(HttpRequest req)
        {
            var q = Query(req, "ZipCode", "Radius");
            Place place = data.Places.Find(p => p.PostalCode == q["ZipCode"].Trim());
            if (place == null || !double.TryParse(q["Radius"], NumberStyles.Float, CultureInfo.InvariantCulture, out double radius))
            {
                return Json(new object[0]);
            }
            var schools = data.Schools
                .Select(s => new { School = s, Km = SchoolData.Distance(place.Lat, place.Lng, s.Lat, s.Lng) })
                .Where(x => x.Km <= radius)
                .OrderBy(x => x.Km)
                .Select(x => new { SchoolName = x.School.Name, SchoolURL = Address(req, x.School), SchoolSuffix = x.School.Suffix });
            return Json(schools);
        }

        IResult SchoolLogo(HttpRequest req)
        {
            School school = SchoolOf(req, Query(req, "SchoolURL")["SchoolURL"]);
            return school == null ? Answer("0") : Json(Address(req, school) + "/logo.png");
        }
        #endregion

        #region web service posts
        IResult InsertUserNotification(HttpRequest req)
        {
            var q = Query(req, "IMEI", "SchoolURL", "IsNotification", "Active", "FCMREGKEY", "AppID", "AppType");
            string imei = q["IMEI"];
            School school = SchoolOf(req, q["SchoolURL"]);
            if (imei == "" || school == null || !Flag(q["IsNotification"]) || !Flag(q["Active"]) || !KnownApp(q["AppID"]) || q["AppType"] == "")
            {
                return Answer("0");
            }
            string url = Address(req, school);
            lock (Store)
            {
                Registration reg = Store.Registrations.Find(r => r.IMEI == imei && r.SchoolURL == url);
                if (reg == null)
                {
                    reg = new Registration { IMEI = imei, SchoolURL = url };
                    Store.Registrations.Add(reg);
                }
                reg.IsNotification = q["IsNotification"] == "1";
                reg.Active = q["Active"] == "1";
                reg.AppID = q["AppID"];
                reg.AppType = q["AppType"];
                foreach (Registration r in Store.Registrations)
                {
                    if (reg.Active && r.IMEI == imei && r != reg)
                    {
                        r.Active = false;
                    }
                }
                if (q["FCMREGKEY"] != "")
                {
                    Store.Tokens[imei] = q["FCMREGKEY"];
                }
            }
            return Answer("1");
        }

        IResult InsertUserProfile(HttpRequest req)
        {
            var q = Query(req, "IMEI", "DisplayTextSize", "IsAutoRefresh", "AppID");
            if (q["IMEI"] == "" || !Int(q["DisplayTextSize"], out int size) || size < -2 || size > 4 || !Flag(q["IsAutoRefresh"]) || !KnownApp(q["AppID"]))
            {
                return Answer("0");
            }
            lock (Store)
            {
                Store.Profiles[q["IMEI"]] = new Profile { IMEI = q["IMEI"], DisplayTextSize = size, IsAutoRefresh = q["IsAutoRefresh"] == "1", AppID = q["AppID"] };
            }
            return Answer("1");
        }

        /// <summary>
        /// A category of the school chosen by a device registered for that school.
        /// </summary>
        IResult InsertUserNotificationCategory(HttpRequest req)
        {
            var q = Query(req, "MobUserNotification_ID", "CategoryID", "CategoryName", "IMEI", "SchoolURL", "AppID");
            string imei = q["IMEI"];
            School school = SchoolOf(req, q["SchoolURL"]);
            if (!Int(q["MobUserNotification_ID"], out int regId) || !Int(q["CategoryID"], out int categoryId) || q["CategoryName"] == ""
                || school == null || !school.Categories.Exists(c => c.Id == categoryId) || !KnownApp(q["AppID"]))
            {
                return Answer("0");
            }
            string url = Address(req, school);
            lock (Store)
            {
                if (!Store.Registrations.Exists(r => r.IMEI == imei && r.SchoolURL == url))
                {
                    return Answer("0");
                }
                if (!Store.Categories.Exists(c => c.IMEI == imei && c.SchoolURL == url && c.CategoryID == categoryId))
                {
                    Store.Categories.Add(new CategoryChoice { MobUserNotification_ID = regId, CategoryID = categoryId, CategoryName = q["CategoryName"], IMEI = imei, SchoolURL = url, AppID = q["AppID"] });
                }
            }
            return Answer("1");
        }

        /// <summary>
        /// Clears a known device's categories of a school, if it has any.
        /// </summary>
        IResult DeleteUserNotificationCategory(HttpRequest req)
        {
            var q = Query(req, "_MobUserNotification_ID", "IMEI", "SchoolURL", "AppID");
            School school = SchoolOf(req, q["SchoolURL"]);
            if (!Int(q["_MobUserNotification_ID"], out _) || school == null || !KnownApp(q["AppID"]))
            {
                return Answer("0");
            }
            string url = Address(req, school);
            lock (Store)
            {
                if (!Store.Knows(q["IMEI"]))
                {
                    return Answer("0");
                }
                Store.Categories.RemoveAll(c => c.IMEI == q["IMEI"] && c.SchoolURL == url);
            }
            return Answer("1");
        }

        /// <summary>
        /// Favourites live on the phone; the service only records that a known device deleted one.
        /// </summary>
        IResult DeleteUserFavorites(HttpRequest req)
        {
            var q = Query(req, "IMEI", "FavoriteArticleURL", "AppID");
            if (q["FavoriteArticleURL"] == "" || !KnownApp(q["AppID"]))
            {
                return Answer("0");
            }
            lock (Store)
            {
                if (!Store.Knows(q["IMEI"]))
                {
                    return Answer("0");
                }
                Store.FavoriteDeletions.Add(new FavoriteDeletion { IMEI = q["IMEI"], FavoriteArticleURL = q["FavoriteArticleURL"], AppID = q["AppID"] });
            }
            return Answer("1");
        }

        /// <summary>
        /// Forgets a known device: its registrations, token, profile and categories.
        /// </summary>
        IResult ResetMobUser(HttpRequest req)
        {
            var q = Query(req, "IMEI", "AppID");
            string imei = q["IMEI"];
            if (!KnownApp(q["AppID"]))
            {
                return Answer("0");
            }
            lock (Store)
            {
                if (!Store.Knows(imei))
                {
                    return Answer("0");
                }
                Store.Registrations.RemoveAll(r => r.IMEI == imei);
                Store.Categories.RemoveAll(c => c.IMEI == imei);
                Store.Profiles.Remove(imei);
                Store.Tokens.Remove(imei);
                Store.Resets.Add(imei);
            }
            return Answer("1");
        }

        /// <summary>
        /// Replaces a device's token: "0" a key missing, "-2" the old key is no device's, "3" the
        /// keys are the same, "-1" the new key is another device's, "1" replaced.
        /// </summary>
        IResult UpdateFcm(HttpRequest req)
        {
            var q = Query(req, "OldFCMREGKEY", "NewFCMREGKEY");
            string oldKey = q["OldFCMREGKEY"], newKey = q["NewFCMREGKEY"];
            if (oldKey == "" || newKey == "")
            {
                return Answer("0");
            }
            lock (Store)
            {
                string device = Store.Tokens.FirstOrDefault(t => t.Value == oldKey).Key;
                if (device == null)
                {
                    return Answer("-2");
                }
                if (oldKey == newKey)
                {
                    return Answer("3");
                }
                if (Store.Tokens.ContainsValue(newKey))
                {
                    return Answer("-1");
                }
                Store.Tokens[device] = newKey;
            }
            return Answer("1");
        }

        /// <summary>
        /// Stores the statistics row of a notification, or merges the values sent into it.
        /// </summary>
        IResult UpdateNotification(HttpRequest req)
        {
            var q = Query(req, "Id", "SuccessMsg", "IsSend", "IsReached", "IsOpened", "IsDismissed", "ReachedTime", "OpenedTime", "DismissedTime", "guid");
            string guid = q["guid"];
            if (guid == "")
            {
                return Answer("0");
            }
            lock (Store)
            {
                if (!Store.Statistics.TryGetValue(guid, out NotificationStat s))
                {
                    Store.Statistics[guid] = s = new NotificationStat { Guid = guid };
                }
                s.Id = Pick(q["Id"], s.Id);
                s.SuccessMsg = Pick(q["SuccessMsg"], s.SuccessMsg);
                s.IsSend = Pick(q["IsSend"], s.IsSend);
                s.IsReached = Pick(q["IsReached"], s.IsReached);
                s.IsOpened = Pick(q["IsOpened"], s.IsOpened);
                s.IsDismissed = Pick(q["IsDismissed"], s.IsDismissed);
                s.ReachedTime = Pick(q["ReachedTime"], s.ReachedTime);
                s.OpenedTime = Pick(q["OpenedTime"], s.OpenedTime);
                s.DismissedTime = Pick(q["DismissedTime"], s.DismissedTime);
            }
            return Answer("1");
        }
        #endregion

        #region pages
        /// <summary>
        /// reader?url=&lt;page&gt;&amp;size=&lt;n&gt;: a page of a school's site, at a text size; its
        /// links lead through the reader too. The address is not encoded, so it is everything
        /// between "url=" and the last "&amp;size=".
        /// </summary>
        IResult Reader(HttpRequest req)
        {
            string q = RawQuery(req);
            int at = q.LastIndexOf("&size=", StringComparison.OrdinalIgnoreCase);
            string url = q.StartsWith("url=", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(q.Substring(4, (at >= 4 ? at : q.Length) - 4)) : "";
            // A size that is not a number leaves the text at 0, the normal size.
            Int(at >= 4 ? q.Substring(at + 6) : "", out int size);
            School school = SchoolAt(req, url, out string path);
            Pages.Page page = school == null ? null : Pages.Find(school, Address(req, school), path, u => Base(req) + "reader?url=" + u + "&size=" + size);
            return page == null ? NotFound() : Html(Pages.Reader(page, size));
        }

        /// <summary>
        /// A school's own site: home page, articles by permalink, category pages, the
        /// WordPress-style category list and the logo.
        /// </summary>
        IResult Site(HttpRequest req)
        {
            School school = data.Schools.Find(s => s.Slug == (string)req.RouteValues["slug"]);
            string path = ((string)req.RouteValues["path"] ?? "").Trim('/');
            if (school == null)
            {
                return NotFound();
            }
            string url = Address(req, school);
            if (path == "logo.png")
            {
                return Results.Bytes(Logo, "image/png");
            }
            if (path == "wp-json/wp/v2/categories")
            {
                // Each category carries only id, name, link and slug, all in one list; the
                // WordPress REST categories endpoint also gives fields such as count, description,
                // parent and taxonomy, and splits its list into pages of ten by default.
                return Json(school.Categories.Select(c => new { id = c.Id, name = Pages.E(c.Name), link = url + "/category/" + c.Slug + "/", slug = c.Slug }));
            }
            Pages.Page page = Pages.Find(school, url, path, u => u);
            return page == null ? NotFound() : Html(Pages.Document(page.Title, page.Body));
        }

        IResult AppPage()
        {
            return Html(Pages.Document(data.App.Name, "<h1>" + Pages.E(data.App.Name) + "</h1>\n<p>" + Pages.E(data.App.About) + "</p>"));
        }
        #endregion

        #region helpers
        static string Base(HttpRequest req)
        {
            return req.Scheme + "://" + req.Host + "/";
        }

        /// <summary>A school's address: this server's address + "schools/" + slug.</summary>
        static string Address(HttpRequest req, School school)
        {
            return Base(req) + "schools/" + school.Slug;
        }

        /// <summary>
        /// The school of this server whose site holds url, and url's path below the school's
        /// address; null for any other address.
        /// </summary>
        School SchoolAt(HttpRequest req, string url, out string path)
        {
            path = "";
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || !string.Equals(u.Authority, req.Host.Value, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string[] parts = Uri.UnescapeDataString(u.AbsolutePath).Trim('/').Split('/', 3);
            if (parts.Length < 2 || parts[0] != "schools")
            {
                return null;
            }
            path = parts.Length == 3 ? parts[2] : "";
            return data.Schools.Find(s => s.Slug == parts[1]);
        }

        /// <summary>The school whose address url is; null for any other.</summary>
        School SchoolOf(HttpRequest req, string url)
        {
            School school = SchoolAt(req, url, out string path);
            return path == "" ? school : null;
        }

        bool KnownApp(string appId)
        {
            return appId == data.App.Id;
        }

        static string RawQuery(HttpRequest req)
        {
            return req.QueryString.HasValue ? req.QueryString.Value.Substring(1) : "";
        }

        /// <summary>
        /// The values of the named query parameters, decoded, "" for a missing one.
        /// </summary>
        static Dictionary<string, string> Query(HttpRequest req, params string[] names)
        {
            return names.ToDictionary(n => n, n => (string)req.Query[n] ?? "");
        }

        static bool Int(string s, out int value)
        {
            return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        static bool Flag(string s)
        {
            return s == "0" || s == "1";
        }

        static string Pick(string sent, string kept)
        {
            return sent != "" ? sent : kept;
        }

        static IResult Answer(string text)
        {
            return Results.Text(text);
        }

        static IResult Json(object value)
        {
            return Results.Text(JsonSerializer.Serialize(value, JsonOut), "application/json");
        }

        static IResult Html(string html)
        {
            return Results.Content(html, "text/html; charset=utf-8");
        }

        static IResult NotFound()
        {
            return Results.Content(Pages.Document("Not found", "<h1>Not found</h1>\n<p>There is no such page.</p>"), "text/html; charset=utf-8", null, 404);
        }

        /// <summary>
        /// Leaves Ctrl+C and SIGTERM to the process that hosts the server.
        /// </summary>
        class HostedLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }
        #endregion
    }
}
