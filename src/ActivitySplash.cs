/*
 * Runs the launch screen. It logs an analytics event, checks Play services and, on Android 6.0 and
 * later, location permission. StartUp then prepares the local SQLite database on one worker thread
 * and reads the saved profile on another. If an active stored school URL is found, control passes
 * to ActivityWebView with text size, auto-refresh, URL and any permalink; otherwise it passes to
 * ActivityWelcome, and the splash finishes. Along the way it retries a pending push-token change
 * with the server, and may upload notification statistics rows and delete those the server
 * accepts. The database path field is set in StartUp and read by the helper methods, so they must
 * run after it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;

using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Runtime;
using Android;


using Android.Gms.Common.Apis;
using Android.Support.V4.Widget;
using Android.Gms.Common;
using Android.Preferences;
using System.Threading.Tasks;


using Android.Support.V4.App;




using Android.Util;











using Android.Webkit;



using Android.Content.PM;
using Java.Util;
using Android.Database;
using Mono.Data.Sqlite;
using System.IO;
using Newtonsoft.Json;

using System.Net;
using Plugin.Geolocator;
using System.Threading;
using System.Data;
using Android.Graphics.Drawables;
using static Android.Icu.Text.ListFormatter;
using Firebase.Analytics;





using Android.Locations;
using System.Linq;
using Android.Support.V4.View;
using Android.Net;

namespace SOLRANOR
{
    /// <summary>
    /// The activity is the launcher entry and also receives VIEW intents for the dalleno scheme;
    /// handling orientation and screen-size changes itself means rotation does not recreate it and
    /// rerun the startup work.
    /// </summary>
    [Activity(MainLauncher = true, Theme = "@style/MyTheme.Splash", NoHistory = false, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation|Android.Content.PM.ConfigChanges.ScreenSize)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "dalleno", DataHost = "com.dalleno.dalleno", DataPathPrefix = "/", Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
    public class ActivitySplash : AppCompatActivity
    {
        // A new non-cancelable spinner is built on every OnResume; StartUp shows it and the
        // database thread hides it.
        ProgressDialog _progressDialog;
        // Set only in StartUp and used by TableExists, DeleteNotification, GetAllNotification and
        // GetUserProfileData to open their own connections, so calling those earlier would open a
        // connection with an incomplete data source.
        string dbPath;

        // Defaults passed to the next activity when no profile is stored: an empty URL, and "0"
        // for both text size and auto-refresh.
        string SchoolUrl = "";
        string DisplayTextSize = "0";
        string IsAutoRefresh = "0";

        // Public and static, so other classes can read the id once StartUp has loaded or generated
        // it.
        public static string _DeviceId;
        SH101Settings _SH101Settings = new SH101Settings();

        FirebaseAnalytics firebaseAnalytics;

        // Request code passed to RequestPermissions; OnRequestPermissionsResult matches on the
        // same value.
        const int RequestLocationId = 0;
        readonly string[] PermissionsGroupLocation =
                    {
                        Manifest.Permission.AccessFineLocation,
                        Manifest.Permission.AccessCoarseLocation
                    };

        static readonly string TAG = "X:" + typeof(ActivitySplash).Name;

        // File name only; StartUp joins it to the MyDocuments special folder to form dbPath.
        static string db_file = "db_dalleno.db";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The analytics instance must be assigned before firebaseAnalyticsLogEvent, which uses
            // the field without a null check.
            firebaseAnalytics = FirebaseAnalytics.GetInstance(this);
            firebaseAnalyticsLogEvent();
            Log.Debug(TAG, "SplashActivity.OnCreate");
        }


        // Runs on every resume, not only the first. The permission path returns early, so on API
        // 23+ StartUp is reached only through GetPermissionsAsync, either when permission is
        // already granted or from the rationale dialog's Cancel button.
        protected override async void OnResume() //OnResume() is recommended for loading data when an Activity is displayed for the first time.
        {
            base.OnResume();

            _progressDialog = new ProgressDialog(this)
            {
                Indeterminate = true
            };

            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);



            // The boolean result is not used here, so the startup flow continues whatever the Play
            // services state is.
            IsPlayServicesAvailable();

            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // After RequestPermissions shows the system dialog, OnRequestPermissionsResult
                // takes no action, so the flow continues when the activity resumes again and these
                // checks rerun.
                await GetPermissionsAsync();
                return;
            }
            StartUp();
        }


        private void StartUp()
        {
            // Loads or creates the device id, makes sure the database schema exists, then chooses
            // the next screen from the stored profile. The three worker threads below are started
            // one after another without waiting for each other.
            Log.Debug(TAG, "Work is finished - start Activity1.");

            Android.Content.Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(context);
            Android.Content.ISharedPreferencesEditor editor = prefs.Edit();

            // Test for Device ID
            _DeviceId = prefs.GetString("Device_Unique_Id", "0");
            // An empty string or the "0" default both mean no id was saved yet; a random UUID is
            // generated once and stored, so the same id is reused on later launches.
            if (_DeviceId == "" || _DeviceId == "0")
            {
                _DeviceId = UUID.RandomUUID().ToString();
                editor.PutString("Device_Unique_Id", _DeviceId);
            }
            // Apply is called even when nothing was changed; it commits asynchronously, while
            // _DeviceId already holds the value in memory.
            editor.Apply();



            _progressDialog.Show();
            // Check and create database if not
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), db_file);

            // The existence check is taken before CreateFile, so doesDbExist still records whether
            // this is a first run when the worker thread decides between a full schema build and a
            // migration.
            var doesDbExist = File.Exists(dbPath);
            Console.WriteLine(dbPath);
            if (!doesDbExist)
                SqliteConnection.CreateFile(dbPath);

            SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);

            new System.Threading.Thread(new ThreadStart(delegate
            {
                // Waits half a second before touching the database; nothing else orders this
                // thread against the profile-reading thread below.
                System.Threading.Thread.Sleep(500);
                var DBResult = 0;
                if (!doesDbExist)
                {
                    // First run: builds every table in one batch; only a -1 result produces the
                    // error toast.
                    DBResult = CreateDatabase(conn);
                }
                else
                {
                    try
                    {
                        // Migration for existing databases: a missing statistics table is created
                        // with the GUID column already in place; an existing table gets the column
                        // added.
                        if (!TableExists("tbl_MobNotificationStaticstics"))
                        {
                            string sql6 = "CREATE TABLE tbl_MobNotificationStaticstics ( " +
                                           "Id INTEGER PRIMARY KEY AUTOINCREMENT " +
                                           ",SuccessMsg VARCHAR " +
                                           ",IsReached INT " +
                                           ",IsForeground INT " +
                                           ",IsBackground INT " +
                                           ",IsOpened INT " +
                                           ",IsDismissed INT " +
                                           ",ReachedTime DEFAULT CURRENT_TIMESTAMP " +
                                           ",ForegroundTime CURRENT_TIMESTAMP " +
                                           ",BackgroundTime CURRENT_TIMESTAMP " +
                                           ",OpenedTime CURRENT_TIMESTAMP " +
                                           ",DismissedTime CURRENT_TIMESTAMP, " +
                                           "AppID INT, GUID VARCHAR);";
                            CreateTable(conn, sql6);
                        }
                        else
                        {
                            var sql6 = "ALTER TABLE tbl_MobNotificationStaticstics ADD GUID VARCHAR";
                            // When the column already exists, AlterTable catches SQLite's
                            // duplicate-column error and uploads the stored statistics instead. So
                            // upload happens on every launch after the first one that added the
                            // column.
                            AlterTable(conn, sql6);
                        }
                    }
                    catch (System.Exception e)
                    {
                    }
                }
                // UI work must return to the main thread; the spinner is hidden whether or not the
                // schema work succeeded.
                RunOnUiThread(() =>
                {
                    if (DBResult == -1)
                    {
                        Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }
                    _progressDialog.Hide();
                });
            })).Start();
            // Check and create database if not - END


            _progressDialog.Show();

            // Shows the spinner again from the UI thread, independently of the database thread
            // that hides it.
            new System.Threading.Thread(new ThreadStart(delegate
            {
                RunOnUiThread(() => _progressDialog.Show());
            })).Start();



            ActivitySplash.UserData UD = new ActivitySplash.UserData();


            new System.Threading.Thread(new ThreadStart(delegate
            {


                // The profile is read on a background thread; UD is null when no active
                // notification row exists for this device or the query throws, which sends the
                // user to ActivityWelcome.
                UD = GetUserProfileData(_DeviceId);

                RunOnUiThread(() =>
                {
                    if (UD != null)
                    {
                        // A stored, non-empty school URL means setup was completed, so the web
                        // view is opened directly.
                        if (UD.url != null && UD.url != "")
                        {
                            SchoolUrl = UD.url;
                            var MyData = SchoolUrl;

                            Intent intent = new Intent(this, typeof(ActivityWebView));
                            // Both settings come from the profile table; if it has no row for this
                            // device they stay null, and the "0" defaults are kept.
                            if (UD.DisplayTextSize != null && UD.IsAutoRefresh != null)
                            {
                                DisplayTextSize = UD.DisplayTextSize;
                                IsAutoRefresh = UD.IsAutoRefresh;
                            }

                            // Copies a Parmalink extra from the launching intent (for example one
                            // set by a notification) onto the outgoing intent; a deep link
                            // processed below overwrites it under the same key.
                            if (Intent.Extras != null)
                            {
                                foreach (var key in Intent.Extras.KeySet())
                                {
                                    if (key == "Parmalink")
                                    {
                                        string id = Intent.Extras.GetString(key);
                                        intent.PutExtra("Parmalink", id);
                                    }
                                }
                            }

                            // A non-empty FcmOld means an earlier token change has not yet been
                            // confirmed by the server, so the old and new tokens are sent again
                            // here.
                            var fcmOld = Xamarin.Essentials.Preferences.Get("FcmOld", "");
                            if (fcmOld != null)
                            {
                                if (fcmOld != "")
                                {
                                    var fcmNew = Xamarin.Essentials.Preferences.Get("fcm_key", "", "fcm_token");

                                    // Result 1 or -2 clears the pending FcmOld entry; 0 or -1
                                    // keeps it for another try on the next launch; 3 changes
                                    // nothing. In every handled case the new token is written back
                                    // under fcm_key in the fcm_token store.
                                    int resultFCM = UpdateFcmToServer(fcmOld, fcmNew);
                                    if (resultFCM == 1)
                                    {
                                        if (fcmOld != "")
                                        {
                                            Xamarin.Essentials.Preferences.Remove("FcmOld");
                                        }
                                        if (fcmNew == "")
                                        {
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }
                                        else
                                        {
                                            // Removes a key named "fcm_token" from the default
                                            // preference store, then writes fcm_key into the store
                                            // named "fcm_token"; the two calls address different
                                            // stores.
                                            Xamarin.Essentials.Preferences.Remove("fcm_token");
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }

                                    }
                                    else if (resultFCM == 0 || resultFCM == -1)
                                    {
                                        //Udate local
                                        if (fcmOld == "")
                                        {
                                            // This branch only runs when fcmOld is non-empty, so
                                            // the else branch below is the one taken: it rewrites
                                            // the same old token so the retry happens next time.
                                            Xamarin.Essentials.Preferences.Set("FcmOld", fcmOld);
                                        }
                                        else
                                        {
                                            Xamarin.Essentials.Preferences.Remove("FcmOld");
                                            Xamarin.Essentials.Preferences.Set("FcmOld", fcmOld);
                                        }
                                        if (fcmNew == "")
                                        {
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }
                                        else
                                        {
                                            Xamarin.Essentials.Preferences.Remove("fcm_token");
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }
                                    }
                                    else if (resultFCM == -2)
                                    {
                                        if (fcmOld != "")
                                        {
                                            Xamarin.Essentials.Preferences.Remove("FcmOld");
                                        }
                                        if (fcmNew == "")
                                        {
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }
                                        else
                                        {
                                            Xamarin.Essentials.Preferences.Remove("fcm_token");
                                            Xamarin.Essentials.Preferences.Set("fcm_key", fcmNew, "fcm_token");
                                        }
                                    }
                                    else
                                    {

                                    }
                                }

                            }

                            var strData = Intent.DataString;
                            if (strData != null)
                            {
                                if (strData != "")
                                {
                                    if (strData.Contains("https://"))
                                    {

                                        strData = strData.Replace("https://", "");
                                    }
                                    if (strData.Contains("http://"))
                                    {

                                        strData = strData.Replace("http://", "");
                                    }
                                    if (strData.Contains("dalleno://"))
                                    {
                                        strData = strData.Replace("dalleno://", "");
                                    }
                                    // If no slash remains, IndexOf returns -1, so Remove(0, 0)
                                    // leaves the string unchanged and the whole remainder is sent
                                    // as the permalink.
                                    strData = strData.Remove(0, strData.IndexOf('/') + 1);

                                    intent.PutExtra("Parmalink", strData);
                                }

                            }

                            intent.PutExtra("DisplayTextSize", DisplayTextSize);
                            intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                            // The same URL is sent under both SchoolUrlData and MyData, and
                            // CategoryId is always "0" from this screen.
                            intent.PutExtra("SchoolUrlData", MyData);
                            intent.PutExtra("MyData", MyData);
                            var catID = "0";
                            intent.PutExtra("CategoryId", catID);
                            StartActivity(intent);
                        }
                        else
                        {
                            // Here UD exists but has no URL, so SchoolUrl is still its "" default
                            // and the welcome screen receives an empty MyData.
                            var MyData = SchoolUrl;
                            Intent intent = new Intent(this, typeof(ActivityWelcome));
                            intent.PutExtra("DisplayTextSize", DisplayTextSize);
                            intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                            intent.PutExtra("MyData", MyData);
                            StartActivity(intent);
                        }

                    }
                    else
                    {
                        var MyData = SchoolUrl;
                        Intent intent = new Intent(this, typeof(ActivityWelcome));
                        intent.PutExtra("DisplayTextSize", DisplayTextSize);
                        intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                        intent.PutExtra("MyData", MyData);
                        StartActivity(intent);
                    }
                    // Finishing removes the splash from the back stack, so Back from the next
                    // screen does not return to it.
                    Finish();
                }); //Finally show the activity1
            })).Start();

        }

        #region "Database Functions"

        // Runs all the CREATE TABLE statements as one concatenated script in a single
        // ExecuteNonQuery, so tables created before a failing statement remain. Any exception,
        // including one from Open, is turned into -1, and StartUp checks for -1 only.
        private static int CreateDatabase(SqliteConnection connection)
        {
            int DBResult = 0;
            try
            {
                String sql1 = "CREATE TABLE tbl_MobUserProfile(ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                                                "IMEI VARCHAR(50), " +
                                                "DisplayTextSize INT," +
                                                "IsAutoRefresh INT," +
                                                "CreatedDate DEFAULT CURRENT_TIMESTAMP," +
                                                "ModifiedDate DATETIME); ";

                String sql2 = "CREATE TABLE tbl_MobUserNotification(MobUserNotification_ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                                                "IMEI VARCHAR(50), " +
                                                "SchoolURL VARCHAR(100)," +
                                                "IsNotification INT," +
                                                "CreatedDate DEFAULT CURRENT_TIMESTAMP," +
                                                "ModifiedDate DATETIME, " +
                                                "Active INTEGER); ";

                String sql3 = "CREATE TABLE tbl_MobUserNotificationCategory(MobUserNotificationCategory_ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                                                "MobUserNotification_ID INT," +
                                                "CategoryID INT," +
                                                "CategoryName VARCHAR(50)); ";

                String sql4 = "CREATE TABLE tbl_MobUserFavorites " +
                                                "(MobUserFavorites_ID INTEGER PRIMARY KEY AUTOINCREMENT," +
                                                "IMEI varchar(50), " +
                                                "SchoolURL varchar(100), " +
                                                "FavoriteArticleName varchar(200), " +
                                                "FavoriteArticleURL varchar(200), " +
                                                "CreatedDate DEFAULT CURRENT_TIMESTAMP, " +
                                                "ModifiedDate); ";
                String sql5 = "CREATE TABLE tbl_Category" +
                                                "(ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                                "CategoryID INT, CategoryNameLowerCase VARCHAR(50), " +
                                                "CategoryName VARCHAR(50), " +
                                                "CategorySlug VARCHAR(100), " +
                                                "CategoryUrl VARCHAR(200)); ";


                // This string holds two CREATE statements, so the batch creates seven tables in
                // all.
                String sql6 = "CREATE TABLE tbl_PushNotificationStatus(PN_ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                                "Status INT, " +
                                                "NotificationDate CURRENT_TIMESTAMP); " +

                               "CREATE TABLE tbl_PushNotification(PN_ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                                "PN_Message VARCHAR(1028), " +
                                                "PN_ArticlePermalink VARCHAR(256), " +
                                                "NotificationDate DEFAULT CURRENT_TIMESTAMP);";
                String sql7 = " CREATE TABLE tbl_MobNotificationStaticstics ( " +
                                            "Id INTEGER PRIMARY KEY AUTOINCREMENT " +
                                            ",SuccessMsg VARCHAR " +
                                            ",IsReached INT " +
                                            ",IsForeground INT " +
                                            ",IsBackground INT " +
                                            ",IsOpened INT " +
                                            ",IsDismissed INT " +
                                            ",ReachedTime DEFAULT CURRENT_TIMESTAMP " +
                                            ",ForegroundTime CURRENT_TIMESTAMP " +
                                            ",BackgroundTime CURRENT_TIMESTAMP " +
                                            ",OpenedTime CURRENT_TIMESTAMP " +
                                            ",DismissedTime CURRENT_TIMESTAMP, " +
                                            "AppID INT, GUID VARCHAR);";
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    // Order matters only in that each statement ends with a semicolon; the pieces
                    // are joined with no separator.
                    cmd.CommandText = sql1 + sql2 + sql3 + sql4 + sql5 + sql6 + sql7;
                    DBResult = cmd.ExecuteNonQuery();
                }
                connection.Close();
            }
            catch (System.Exception e)
            {
                DBResult = -1;
            }
            return DBResult; // if Success = 0 otherwise - 1
        }
        // Runs one DDL statement on the given connection and returns -1 on any exception; StartUp
        // ignores the result.
        private static int CreateTable(SqliteConnection connection, string sqlQuery)
        {
            int DBResult = 0;
            try
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    DBResult = cmd.ExecuteNonQuery();
                }
                connection.Close();
            }
            catch (System.Exception e)
            {
                DBResult = -1;
            }
            return DBResult; // if Success = 0 otherwise - 1
        }
        // Looks the name up in sqlite_master with a bound parameter and returns true as soon as
        // one row is found. Exceptions are not caught here; in StartUp they end up in the caller's
        // empty catch.
        public Boolean TableExists(string tableName)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + dbPath);
            using (var cmd = new SqliteCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.Connection = connection;
                cmd.CommandText = "SELECT * FROM sqlite_master WHERE type = 'table' AND name = @name";
                cmd.Parameters.AddWithValue("@name", tableName);
                connection.Open();
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        connection.Close();
                        return true;
                    }
                    connection.Close();
                    return false;
                }
            }
        }
        // Runs the given ALTER statement; on failure it closes the connection if still open, then
        // checks the error message.
        private void AlterTable(SqliteConnection connection, string sqlQuery)
        {
            int DBResult = 0;
            try
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sqlQuery;
                    DBResult = cmd.ExecuteNonQuery();
                }
                connection.Close();
            }
            catch (System.Exception e)
            {

                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }


                // SQLite error\r\nduplicate column name: GUID
                var msg = e.Message;

                // SQLite reports an existing column as "duplicate column name"; any message
                // containing "duplicate" is treated that way and starts the statistics upload.
                if (msg == "SQLite error\r\nduplicate column name: GUID" || msg.Contains("duplicate"))
                {
                    GetAllNotification();
                }


            }

        }


        // Loads every statistics row and sends each one whose IsReached is "1" to the server, one
        // request per row. Any exception stops the loop quietly, leaving the remaining rows for a
        // later launch.
        public void GetAllNotification()
        {
            DataSet DS = new DataSet();
            try
            {
                SqliteConnection connection = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(connection);

                var strSQL = @"SELECT * FROM tbl_MobNotificationStaticstics";
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = strSQL;
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    // The data adapter opens and closes the connection itself, which is why Open
                    // is never called in this method.
                    adapter.Fill(DS);
                }
                if (DS != null)
                {
                    if (DS.Tables.Count > 0)
                    {
                        if (DS.Tables[0].Rows.Count > 0)
                        {
                            for (var i = 0; i < DS.Tables[0].Rows.Count; i++)
                            {
                                if (DS.Tables[0].Rows[i]["IsReached"].ToString() == "1")
                                {
                                    // The id is always 1 and IsSend and IsReached are always "1";
                                    // the row's own Id and IsForeground or IsBackground values are
                                    // not sent.
                                    InsertNotification(1,
                                    DS.Tables[0].Rows[i]["SuccessMsg"].ToString(),
                                    "1",
                                    "1",
                                    DS.Tables[0].Rows[i]["IsOpened"].ToString(),
                                    DS.Tables[0].Rows[i]["IsDismissed"].ToString(),
                                    DS.Tables[0].Rows[i]["ReachedTime"].ToString(),
                                    DS.Tables[0].Rows[i]["OpenedTime"].ToString(),
                                    DS.Tables[0].Rows[i]["DismissedTime"].ToString(),
                                    DS.Tables[0].Rows[i]["GUID"].ToString()
                                    );
                                }
                            }
                        }
                    }
                }


            }
            catch (System.Exception e)
            {

            }
        }

        // POSTs one notification's status as query-string parameters with an empty body. Text and
        // time values are escaped; the flags and GUID are appended as given. Nothing is returned;
        // network errors are recorded only in the local webResult.
        public void InsertNotification(int id, string SuccessMsg, string IsSend, string IsReached, string IsOpened, string IsDismissed,
                string ReachedTime, string OpenedTime, string DismissedTime, string _GUID
            )
        {
            string webResult = "";
            using (var wb = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
                    string queryString = _SH101Settings.UpdateNotificationUrl +
                                    "?Id=" + id.ToString() +
                                    "&SuccessMsg=" + System.Uri.EscapeDataString(SuccessMsg) +
                                    "&IsSend=" + IsSend +
                                    "&IsReached=" + IsReached +
                                    "&IsOpened=" + IsOpened +
                                    "&IsDismissed=" + IsDismissed +
                                    "&ReachedTime=" + System.Uri.EscapeDataString(ReachedTime) +
                                    "&OpenedTime=" + System.Uri.EscapeDataString(OpenedTime) +
                                    "&DismissedTime=" + System.Uri.EscapeDataString(DismissedTime) +
                                    "&guid=" + _GUID;

                    webResult = wb.UploadString(queryString, "POST", "");



                    // An empty or "0" reply leaves the local row in place, so it is sent again on
                    // a later upload.
                    if (webResult == "" || webResult == "0")
                    {
                        return;
                    }
                    else if (webResult == "\"1\"" || webResult == "1")
                    {
                        // The server reply may be 1 with or without JSON quotes. The local row is
                        // deleted by GUID only when the notification was opened or dismissed; rows
                        // still awaiting an outcome stay for another upload.
                        if (IsOpened == "1" || IsDismissed == "1")
                        {
                            int resultPN = 0;
                            resultPN = DeleteNotification(_GUID);
                            if (resultPN == 1)
                            {

                            }
                        }


                    }
                }
                catch (WebException e)
                {
                    if (e.Status.ToString() == "ConnectFailure")
                    {
                        webResult = "ConnectFailure";
                    }
                    else if (e.Status.ToString() == "Timeout")
                    {
                        webResult = "Timeout";
                    }
                    else if (e.Status.ToString() == "NameResolutionFailure")
                    {
                        webResult = "NameResolutionFailure";
                    }
                    else
                    {
                        webResult = "";
                    }
                }
                catch
                {
                    webResult = "";
                }
            }
        }
        // Deletes statistics rows matching the GUID and returns how many were removed, or 0 if
        // anything throws; the connection is closed on both paths.
        public int DeleteNotification(string GUId)
        {
            int i = 0;
            SqliteConnection connection = null;
            try
            {
                connection = new SqliteConnection("Data Source=" + dbPath);
                connection.Open();

                string sql = "DELETE FROM tbl_MobNotificationStaticstics WHERE" +
                            " GUId = @GUID";

                SqliteCommand com = new SqliteCommand(connection);
                com.CommandText = sql;

                com.Parameters.AddWithValue("@GUId", GUId);
                i = com.ExecuteNonQuery();
                connection.Close();
                if (i > 0)
                {

                }
            }
            catch
            {
                i = 0;
                if (connection != null)
                {
                    if (connection.State != ConnectionState.Closed)
                    {
                        connection.Close();
                    }
                }
            }
            return i;
        }
        // Runs two SELECTs in one batch: active notification rows for the device fill Tables[0]
        // and profile rows fill Tables[1]. A new UserData is built for each active row, so the
        // last row's URL wins, and the last profile row supplies the text size and auto-refresh
        // values. Any exception returns null.
        public UserData GetUserProfileData(string DeviceId)
        {
            ActivitySplash.UserData UD = null;

            DataSet DS = new DataSet();

            try
            {
                SqliteConnection connection = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(connection);

                var strSQL = @"SELECT * FROM tbl_MobUserNotification WHERE IMEI = @IMEI AND Active = @Active; SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = strSQL;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@Active", 1);
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(DS);
                }


                if (DS != null)
                {
                    if (DS.Tables.Count > 0)
                    {
                        if (DS.Tables[0].Rows.Count > 0)
                        {
                            for (var i = 0; i < DS.Tables[0].Rows.Count; i++)
                            {
                                UD = new ActivitySplash.UserData();
                                UD.url = DS.Tables[0].Rows[i]["SchoolURL"].ToString();

                                // Tables[1] is reached only when Tables[0] has rows.
                                if (DS.Tables[1].Rows.Count > 0)
                                {
                                    for (var j = 0; j < DS.Tables[1].Rows.Count; j++)
                                    {
                                        UD.DisplayTextSize = DS.Tables[1].Rows[j]["DisplayTextSize"].ToString();
                                        UD.IsAutoRefresh = DS.Tables[1].Rows[j]["IsAutoRefresh"].ToString();
                                    }
                                }
                            }
                        }
                    }
                }


            }
            catch (System.Exception e)
            {
                DS = null;
                UD = null;
            }


            return UD;
        }
        #endregion


        // Logs a select_content event tagged as the splash start, then sets the collection flag
        // and session timings. Firebase takes these durations in milliseconds, so 20000 and 500
        // mean 20 seconds and half a second.
        public void firebaseAnalyticsLogEvent()
        {
            Android.OS.Bundle bundle = new Android.OS.Bundle();
            bundle.PutString("item_id", "splash_screen");
            bundle.PutString("item_name", "start_app");
            bundle.PutString("content_type", "button");
            firebaseAnalytics.LogEvent("select_content", bundle);

            firebaseAnalytics.SetAnalyticsCollectionEnabled(true);
            firebaseAnalytics.SetMinimumSessionDuration(20000);
            firebaseAnalytics.SetSessionTimeoutDuration(500);
        }




        // For an error the user can fix, shows the Play services message and carries on; for any
        // other error, shows a toast and finishes the activity. Both cases return false.
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Toast.MakeText(this, GoogleApiAvailability.Instance.GetErrorString(resultCode), ToastLength.Short).Show();
                else
                {
                    Toast.MakeText(this, "Error : This device is not supported", ToastLength.Short).Show();
                    Finish();
                }
                return false;
            }
            else
            {
                return true;
            }
        }


        // Requests location permission only on API 23 and above; unlike OnResume, it does not call
        // StartUp on older versions.
        async Task TryToGetPermissions()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                await GetPermissionsAsync();
                return;
            }
        }

        // Starts up at once if fine location is already granted. If the user denied it before, a
        // non-cancelable dialog offers a new request or Cancel, and Cancel starts up without the
        // permission. Otherwise the system prompt is shown directly.
        async Task GetPermissionsAsync()
        {
            if (CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted)
            {
                StartUp();
                return;
            }


            if (ShouldShowRequestPermissionRationale(Android.Manifest.Permission.AccessFineLocation))
            {
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle("Permissions Needed");
                alert.SetMessage("The application need special permissions to continue");
                alert.SetCancelable(false);
                alert.SetPositiveButton("Request Permissions", delegate
                {
                    RequestPermissions(PermissionsGroupLocation, RequestLocationId);
                });
                alert.SetNegativeButton("Cancel", delegate
                {
                    StartUp();
                });
                Dialog dialog = alert.Create();
                dialog.Show();

                return;
            }
            RequestPermissions(PermissionsGroupLocation, RequestLocationId);
        }
        // Both branches do nothing with the result; continuing after the system prompt depends on
        // the activity being resumed again.
        public async override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            switch (requestCode)
            {
                case RequestLocationId:
                    {
                    }
                    break;


                default:
                    break;

            }
        }



        // POSTs the old and new push tokens as query parameters with an empty body. It returns 3,
        // 1, -1 or -2 for those exact replies, and 0 for anything else, including "0", an empty
        // reply or any network error.
        public int UpdateFcmToServer(string OldFcm, string NewFcm)
        {

            int result = 0;

            var webResult = "";
            using (var wb = new SH101Settings.WebClientWithTimeout2())
            {

                try
                {
                    string queryString = new SH101Settings().UpdateFCM +
                                    "?OldFCMREGKEY=" + OldFcm +
                                    "&NewFCMREGKEY=" + NewFcm;

                    webResult = wb.UploadString(queryString, "POST", "");

                    if (webResult == "3")
                    {
                        return 3;
                    }

                }
                catch (WebException e)
                {
                    if (e.Status.ToString() == "ConnectFailure")
                    {
                        webResult = "ConnectFailure";
                    }
                    else if (e.Status.ToString() == "Timeout")
                    {
                        webResult = "Timeout";
                    }
                    else if (e.Status.ToString() == "NameResolutionFailure")
                    {
                        webResult = "NameResolutionFailure";
                    }
                    else
                    {
                        webResult = "";
                    }
                }
                catch
                {
                    webResult = "";
                }


                // Network failures are turned into marker strings only so they can be excluded
                // here; each one ends with result left at 0.
                if (webResult != "" && webResult != "0" && webResult != "ConnectFailure" && webResult != "Timeout" && webResult != "NameResolutionFailure")
                {
                    if (webResult == "1")
                    {
                        result = 1;
                    }
                    else if (webResult == "-1"
                      )
                    {
                        result = -1;
                    }
                    else if (webResult == "-2"
                      )
                    {
                        result = -2;
                    }
                }

                return result;
            }
        }

        // Holds the values read from the database as strings; DisplayTextSize and IsAutoRefresh
        // stay null when the device has no profile row.
        public class UserData
        {
            public string url { get; set; }
            public string DisplayTextSize { get; set; }
            public string IsAutoRefresh { get; set; }
        }

    }
}
