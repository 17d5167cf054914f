/*
 * The reading screen (ActivityWebView): the school's pages through the reader at the saved text
 * size, favourites added there and kept in the drawer, and a tapped notification's article.
 */
namespace SOLRANOR.Tests
{
    using System.Data;
    using Android.Webkit;
    using Xunit;

    public class ReaderTests : PhoneTest
    {
        WebView Page => Phone.FindView<WebView>("webView");

        string Reader(string page, string size) => new SH101Settings().DomainLink + page + "&size=" + size;

        string Favorites() => string.Join(", ", Query("SELECT FavoriteArticleName, FavoriteArticleURL FROM tbl_MobUserFavorites ORDER BY 1").Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]));

        [Fact]
        public void RegisteredSchoolOpensAtItsHomeThroughTheReaderAtTheStoredSize()
        {
            Reading();
            Assert.Equal("ActivityWebView", Current);
            Assert.Equal(Reader(Aldenmoor, "0"), Page.Url);
            Assert.Equal("Aldenmoor High School", Page.Title);

            // The drawer's slider saves the size; the page reloads at it, and the next start opens there.
            Do("home", "tap SETTINGS", "seek seekBarTextSize 5");
            Assert.Equal(3, Server.Store.Profiles.Values.Single().DisplayTextSize);
            Assert.Equal(Reader(Aldenmoor, "3"), Page.Url);
            Start();
            Assert.Equal(Reader(Aldenmoor, "3"), Page.Url);
            Assert.Contains("Latest articles", Phone.Screen());

            // Back asks before leaving the app.
            Assert.Contains("Are you sure you want to exit?", Do("back"));
            Do("dialog Cancel");
            Assert.Equal("ActivityWebView", Current);
            Do("back", "dialog OK");
            Assert.True(Phone.AppClosed);
        }

        [Fact]
        public void ArticleShownIsAddedToTheFavouritesListedOpenedAndDeletedInTheDrawer()
        {
            Reading();
            Assert.Contains("[toast] Added to favorites", Do("menu Add to favorites"));
            Assert.Contains("[toast] Already in favorites", Do("menu Add to favorites"));
            Do("home", "tap CATEGORIES", "tap Events");
            Assert.Equal(Reader(Aldenmoor + "/category/events/", "0"), Page.Url);
            Do("menu Add to favorites");
            Assert.Equal("Aldenmoor High School=" + Aldenmoor + ", Events=" + Aldenmoor + "/category/events/", Favorites());
            Assert.Equal(2, Query("SELECT * FROM tbl_MobUserFavorites f JOIN tbl_MobUserNotification n ON n.IMEI = f.IMEI AND n.SchoolURL = f.SchoolURL").Rows.Count);

            // Listed in the drawer; a tap opens it; Delete removes it on the server, the phone and the list.
            Do("home", "tap FAVORITES");
            Assert.NotNull(Phone.FindView("Events"));
            Do("tap Aldenmoor High School");
            Assert.Equal(Reader(Aldenmoor, "0"), Page.Url);
            Do("home", "tap FAVORITES", "tap Delete");
            Assert.Equal(Aldenmoor, Server.Store.FavoriteDeletions.Single().FavoriteArticleURL);
            Assert.Equal("Events=" + Aldenmoor + "/category/events/", Favorites());
            Assert.Null(Phone.FindView<Android.Widget.TextView>("Aldenmoor High School"));
            Assert.NotNull(Phone.FindView("Events"));
            Assert.Equal(Reader(Aldenmoor, "0"), Page.Url);
            Assert.Empty(Phone.Crashes);

            // Without the server the favourite stays, and the user is told why.
            Server.Stop();
            Assert.Contains("No internet connection", Do("tap Delete"));
            Assert.Equal("Events=" + Aldenmoor + "/category/events/", Favorites());
        }

        [Fact]
        public void NotificationOpensItsArticleOfTheStoredSchoolAndIsMarkedOpened()
        {
            Reading();
            Do("home", "tap SETTINGS", "seek seekBarTextSize 1");
            Do("push Sports | Sports Day moves | sports-day | g-7", "open notification 1");
            Assert.Equal("ActivityWebView", Current);
            Assert.Equal(Reader(Aldenmoor + "/sports-day", "-1"), Page.Url);
            Assert.Equal("Sports Day moves to June", Page.Title);
            DataRow stat = Query("SELECT IsOpened, OpenedTime FROM tbl_MobNotificationStaticstics WHERE GUID = 'g-7'").Rows[0];
            Assert.Equal(1, Convert.ToInt32(stat["IsOpened"]));
            Assert.NotEqual(DBNull.Value, stat["OpenedTime"]);
        }
    }
}
