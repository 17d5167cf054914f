/*
 * A new user's way to a school: the welcome screen, the finder (MainActivity) that lists the schools
 * near the phone and registers one, and the search screen (ActivitySearchSchoolTry) by postal code.
 */
namespace SOLRANOR.Tests
{
    using SOLRANOR.Server;
    using Xunit;

    /// <summary>
    /// Each test gets its own data folder, server and phone from PhoneTest, so any registration
    /// found here comes only from that test's own steps.
    /// </summary>
    public class FinderTests : PhoneTest
    {
        /// <summary>
        /// Built the same way as Aldenmoor in PhoneTest, so it matches exactly the SchoolURL that
        /// the server stores for this school.
        /// </summary>
        string Brackwater => Server.Url + "schools/brackwater-academy";

        /// <summary>The finder after Get started, with the phone at lat,lng.</summary>
        string Finder(string lat, string lng)
        {
            Start();
            // The position is set and the permission granted before Get started, so the finder
            // opens with lat,lng as the phone's location.
            Do("location " + lat + " " + lng, "grant");
            return Do("tap Get started");
        }

        Registration Registered(string school)
        {
            // The server takes the same lock while it answers a request, so the list is read
            // between requests. The result is null when the school has no active registration.
            lock (Server.Store) return Server.Store.Registrations.Find(r => r.SchoolURL == school && r.Active);
        }

        /// <summary>The active rows of tbl_MobUserNotification, as "IMEI SchoolURL".</summary>
        string[] ActiveRows() =>
            Query("SELECT IMEI, SchoolURL FROM tbl_MobUserNotification WHERE Active = 1").Rows.Cast<System.Data.DataRow>()
                .Select(r => r[0] + " " + r[1]).ToArray();

        [Fact]
        public void WelcomeLeadsToTheFinderAndATappedSchoolIsRegistered()
        {
            // FirstStart puts the phone at 52.1,10.0, which is near Aldenmoor.
            Assert.Contains("btnGetStarted Button \"Get started\"", FirstStart());
            string screen = Do("tap Get started");
            Assert.Equal("MainActivity", Current);
            // The phone's position is shown as the place and postal code the geocoder returns. The
            // nearest school fills txtUseMyLocation, and the other schools within the radius are
            // listed below it.
            Assert.Contains("lblUseMyLocation TextView \"Aldenmoor, LK 48110, Norvale\"", screen);
            Assert.Contains("txtUseMyLocation EditText \"Aldenmoor High School\"", screen);
            Assert.Contains("- TextView \"Brackwater Academy\"", screen);
            Assert.Contains("- TextView \"Upper School\"", screen);
            // No "Refreshing" in the dump means the spinner stopped once the list had loaded.
            Assert.DoesNotContain("Refreshing", screen);

            Do("tap Aldenmoor High School");
            Assert.Equal("ActivityNotification", Current);
            Registration reg = Registered(Aldenmoor);
            Assert.NotNull(reg);
            // The phone holds exactly one active row, with the same IMEI the server registered.
            Assert.Equal(new[] { reg.IMEI + " " + Aldenmoor }, ActiveRows());
            // Registering also downloads the school's logo into the app's Documents folder.
            Assert.True(File.Exists(Path.Combine(DataDir, "Documents", "client_logo.png")));
        }

        [Fact]
        public void ARegistrationThatCannotReachTheServerIsToldAndGoRegistersOnceItCan()
        {
            // The address is kept before stopping, so a second server can later listen on the same
            // URL.
            string url = Server.Url;
            Finder("52.1", "10.0");
            Server.Stop();
            string screen = Do("tap Brackwater Academy");
            Assert.Equal("MainActivity", Current);
            Assert.Contains("[dialog] Error: No internet connection", screen);
            // The failed request leaves no active row on the phone.
            Assert.Empty(ActiveRows());

            // This server is started without a store path, so its Store holds only what arrives
            // after the restart.
            using (SchoolServer again = SchoolServer.Start(url))
            {
                // Go registers the school shown in txtUseMyLocation. That is the nearest school,
                // Aldenmoor, not the Brackwater Academy tapped earlier.
                Do("dialog OK", "tap Go");
                Assert.Equal("ActivityNotification", Current);
                Assert.Contains(again.Store.Registrations, r => r.SchoolURL == Aldenmoor && r.Active);
                // Single shows that the failed attempt left no row behind.
                Assert.Single(ActiveRows(), r => r.EndsWith(" " + Aldenmoor));
            }
        }

        [Fact]
        public void APostalCodeWithNoSchoolShowsSchoolNotFound()
        {
            // No school lies within the radius of this position's postal code.
            string screen = Finder("53.2", "11.8");
            Assert.Contains("- TextView \"School not found\"", screen);
            // With nothing found, the finder offers no Go button.
            Assert.DoesNotContain("btnGo", screen);
            Assert.Equal("MainActivity", Current);
        }

        [Fact]
        public void TheSearchScreenFindsASchoolByPostalCodeAndRegistersIt()
        {
            Finder("52.1", "10.0");
            Do("tap Not your school?");
            Assert.Equal("ActivitySearchSchoolTry", Current);
            // An empty postal code raises an alert instead of a search.
            Assert.Contains("[dialog] Alert: Please enter a postal code", Do("tap Search"));
            // ServerTests shows 59210 has no school within radius 25.
            Assert.Contains("- TextView \"School not found\"", Do("dialog OK", "type txtZipCode 59210", "tap Search"));
            string screen = Do("type txtZipCode 48120", "tap Search");
            Assert.DoesNotContain("School not found", screen);
            // The server lists schools nearest first, so for 48120 Brackwater Academy must come
            // before Aldenmoor High School.
            Assert.True(screen.IndexOf("Brackwater Academy") < screen.IndexOf("Aldenmoor High School"));

            Do("tap Brackwater Academy");
            Assert.Equal("ActivityNotification", Current);
            Registration reg = Registered(Brackwater);
            Assert.NotNull(reg);
            Assert.Equal(new[] { reg.IMEI + " " + Brackwater }, ActiveRows());
        }

        [Fact]
        public void WithLocationOffTheGpsDialogOffersSettingsOrTheSearchScreen()
        {
            Start();
            Do("location off", "grant");
            // The GPS dialog appears only once Get started is tapped with location off.
            Assert.Contains("[dialog] Your GPS seems to be disabled, do you want to enable it? [Yes] [No]", Do("tap Get started"));
            Do("dialog No");
            // No skips location and opens the postal-code search.
            Assert.Equal("ActivitySearchSchoolTry", Current);
            Do("back", "dialog Yes");
            // Back returns to the finder, which asks again. Yes puts the system location settings
            // on top of the stack.
            Assert.Equal("android.settings.LOCATION_SOURCE_SETTINGS", Phone.Stack.Last());
            Do("location 52.1 10.0");
            // Location is turned on while the settings are open, so going back reloads the finder
            // with schools near 52.1,10.0.
            Assert.Contains("- TextView \"Aldenmoor High School\"", Do("back"));
        }

        [Fact]
        public void ALocationWithoutSchoolsStopsTheSpinnerAndAPullLooksAgain()
        {
            // The geocoder finds no place at 0,0, so the finder alerts instead of listing schools.
            Assert.Contains("[dialog] Alert: Location not found [Try again]", Finder("0", "0"));
            Do("location 40.7128 -74.0060", "dialog Try again");
            string screen = Do("wait");
            Assert.DoesNotContain("Refreshing", screen);
            // This second position also has no school, so Try again ends with the spinner stopped
            // and an empty list.
            Assert.DoesNotContain("Aldenmoor High School", screen);

            Do("location 52.1 10.0");
            // A pull to refresh reads the location again and now finds Aldenmoor.
            Assert.Contains("- TextView \"Aldenmoor High School\"", Do("refresh"));
        }
    }
}
