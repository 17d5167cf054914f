/*
 * The reading screen: shows a page of the chosen school through the reader at DomainLink, at the
 * saved text size, with the drawer of the ExpandableListAdapter (home, settings, favourites and
 * categories) and a toolbar action that adds the article shown to the favourites. It is opened
 * with the school (SchoolUrlData) and the page (MyData), optionally an article (Parmalink); from a
 * tapped notification it gets only Parmalink and GUID, and reads the school from the database as
 * the splash does. It also creates the notification channel MyFirebaseMessagingService posts on.
 */
namespace SOLRANOR
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading;
    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Preferences;
    using Android.Support.V7.App;
    using Android.Views;
    using Android.Webkit;
    using Android.Widget;
    using Mono.Data.Sqlite;
    using Org.Json;
    using AlertDialog = Android.App.AlertDialog;
    using ConfigChanges = Android.Content.PM.ConfigChanges;

    /// <summary>
    /// Builds the reader address from DomainLink, the page, the size prefix and the text size, and
    /// reloads the WebView whenever the page or size changes. OnCreate settles the school and page
    /// from the extras or the local database, then loads the page. It then fetches the categories
    /// on a worker thread and binds the drawer on the UI thread. Favourites and categories use the
    /// SQLite file at dbPath through Select, which binds this device and school as parameters.
    /// AddFavorite writes a row and also updates the drawer list when the drawer has already been
    /// bound.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon",
    NoHistory = false, Theme = "@style/MyTheme",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class ActivityWebView : AppCompatActivity
    {
        /// <summary>
        /// Id of the channel the notifications of MyFirebaseMessagingService are posted on.
        /// </summary>
        public static readonly string CHANNEL_ID = "my_notification_channel";

        /// <summary>
        /// File name joined to the personal folder to form dbPath.
        /// </summary>
        static string db_file = "db_dalleno.db";
        private SH101Settings _SH101Settings = new SH101Settings();
        private string dbPath;
        /// <summary>
        /// Public and static, overwritten on every OnCreate; "0" when no id has been stored.
        /// </summary>
        public static string _DeviceId;

        /// <summary>
        /// Comes from the extra or else from the database; if both give nothing it stays "", and no
        /// categories are fetched.
        /// </summary>
        private string SchoolUrl = "";
        /// <summary>
        /// Kept as text because it is only appended to the reader address.
        /// </summary>
        private string DisplayTextSize = "0";

        /// <summary>
        /// The page shown, without the reader's address and the text size.
        /// </summary>
        private string ArticleUrl = "";

        private WebView webView;
        private LinearLayout ll, llLoader;
        private ProgressDialog _progressDialog;
        ExpandableListView expListView;
        /// <summary>
        /// Both stay null until the worker thread binds the drawer; AddFavorite checks
        /// listDataChild before touching either.
        /// </summary>
        ExpandableListAdapter listAdapter;
        Dictionary<string, List<string>> listDataChild;
        /// <summary>
        /// -1 before any group has been expanded.
        /// </summary>
        private int previousGroup = -1;
        private List<TextView> TextViewsList = new List<TextView>();

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_webview);

            // Not cancellable, so the screen stays blocked until it is hidden; the same dialog
            // goes to the drawer adapter.
            _progressDialog = new ProgressDialog(this) { Indeterminate = true };
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            _DeviceId = prefs.GetString("Device_Unique_Id", "0");
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), db_file);

            // Each missing extra becomes "" (or "0"), so the checks below compare strings and
            // never see null.
            DisplayTextSize = Intent.GetStringExtra("DisplayTextSize") ?? "0";
            SchoolUrl = Intent.GetStringExtra("SchoolUrlData") ?? "";
            ArticleUrl = Intent.GetStringExtra("MyData") ?? "";
            string Parmalink = Intent.GetStringExtra("Parmalink") ?? "";
            string GUID = Intent.GetStringExtra("GUID") ?? "";

            // Used when the activity is opened from a notification. It may also replace
            // DisplayTextSize with the size saved in the profile.
            if (SchoolUrl == "")
            {
                GetSchoolFromDatabase();
            }
            // A permalink names an article of the school's site.
            if (Parmalink != "")
            {
                // Runs after the database lookup, so school "S" and permalink "p" give "S/p"; with
                // no school found the result is "/p".
                ArticleUrl = SchoolUrl + "/" + Parmalink;
            }
            if (GUID != "")
            {
                // Rows are matched by GUID, so an unknown GUID updates nothing.
                UpdateNotificationOpened(GUID);
            }

            // Runs on every creation of this screen.
            CreateNotificationChannel();

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            ll.Visibility = ViewStates.Gone;
            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            llLoader.Click += delegate { HideNavigationDrawer(); };

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarWebView);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            webView = FindViewById<WebView>(Resource.Id.webView);
            // The reader page needs JavaScript.
            webView.Settings.JavaScriptEnabled = true;
            // The page starts loading before the drawer exists.
            LoadArticle(ArticleUrl);

            expListView = FindViewById<ExpandableListView>(Resource.Id.lvExp);
            // The categories may have to be downloaded, so the work runs off the UI thread and the
            // drawer is bound once it finishes.
            new Thread(() =>
            {
                List<string> lstCategories = new List<string>();
                if (SchoolUrl != "")
                {
                    lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                }
                // Views may only be touched on the UI thread.
                RunOnUiThread(() => BindDrawer(lstCategories));
            }).Start();
        }

        #region reader
        /// <summary>
        /// Shows a page through the reader at the current text size.
        /// </summary>
        private void LoadArticle(string url)
        {
            // Stored first, so later size changes, favourites and GetArticleDataForReload use this
            // page.
            ArticleUrl = url;
            webView.LoadUrl(GetArticleDataForReload());
        }

        /// <summary>
        /// The reader's address of the page shown: DomainLink + page + DisplTextSizePrefix + size
        /// (also while it is still loading, when the WebView has no address yet).
        /// </summary>
        public string GetArticleDataForReload()
        {
            // Plain concatenation without separators: domain D, page A, prefix P and size "2" give
            // D + A + P + "2".
            return _SH101Settings.DomainLink + ArticleUrl + _SH101Settings.DisplTextSizePrefix + DisplayTextSize;
        }

        /// <summary>
        /// Reloads the page at the text size the drawer's slider has just saved.
        /// </summary>
        public void SetWebViewUrlDisplaySizeChanged(string size)
        {
            // Kept as received and applied by reloading the current page.
            DisplayTextSize = size;
            LoadArticle(ArticleUrl);
        }

        /// <summary>
        /// Reloads a page after it was removed from the favourites.
        /// </summary>
        public void FavoriteUrlLoadAfterDelete(string url)
        {
            // Makes the given page the current one.
            LoadArticle(url);
        }
        #endregion reader

        #region drawer
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The menu holds action_add_favorite, handled below.
            MenuInflater.Inflate(Resource.Menu.webview_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    if (ll.Visibility == ViewStates.Gone)
                    {
                        llLoader.Visibility = ViewStates.Visible;
                        ll.Visibility = ViewStates.Visible;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_back);
                    }
                    else
                    {
                        HideNavigationDrawer();
                    }
                    return true;
                case Resource.Id.action_add_favorite:
                    // Title is null until the page has a title, so the stored page path is used as
                    // the name instead.
                    AddFavorite(webView.Title ?? ArticleUrl, ArticleUrl);
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void HideNavigationDrawer()
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }

        /// <summary>
        /// Fills the drawer: HOME, SETTINGS, this device's favourites of the school and the
        /// categories; HOME shows the school's home page.
        /// </summary>
        private void BindDrawer(List<string> lstCategories)
        {
            List<string> listDataHeader = new List<string> { "HOME", "SETTINGS", "FAVORITES", "CATEGORIES" };
            listDataChild = new Dictionary<string, List<string>>();
            listDataChild.Add("HOME", new List<string>());
            listDataChild.Add("SETTINGS", new List<string> { "Display Text Size", "About", "Share this App", "Edit Notifications", "Support", "Reset Settings" });
            // Read from the database for this device and school.
            listDataChild.Add("FAVORITES", GetFavorites());
            // The placeholder keeps the group from being empty.
            listDataChild.Add("CATEGORIES", lstCategories.Count > 0 ? lstCategories : new List<string> { "Empty" });

            // Uses this activity's own font-size query rather than MainActivity's.
            listAdapter = new ExpandableListAdapter(this, listDataHeader, listDataChild, dbPath, SchoolUrl, _DeviceId, GetFontSizeRecord(_DeviceId), TextViewsList, _progressDialog);
            expListView.SetAdapter(listAdapter);
            expListView.GroupExpand += (object sender, ExpandableListView.GroupExpandEventArgs e) =>
            {
                if (e.GroupPosition != previousGroup)
                {
                    expListView.CollapseGroup(previousGroup);
                }
                previousGroup = e.GroupPosition;
                if (e.GroupPosition == 0)
                {
                    // HOME acts as a button: it collapses at once, closes the drawer and loads the
                    // school's page.
                    expListView.CollapseGroup(0);
                    HideNavigationDrawer();
                    LoadArticle(SchoolUrl);
                }
            };
        }
        #endregion drawer

        #region favourites
        /// <summary>
        /// Adds the article shown to this device's favourites of the school, once.
        /// </summary>
        private void AddFavorite(string FavoriteArticleName, string FavoriteArticleURL)
        {
            // Rows inserted: 1 for a new favourite, 0 when the device already has that school and
            // article URL.
            int retVal = 0;
            SqliteConnection conn = null;
            try
            {
                conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                SqliteCommand cmd = new SqliteCommand(conn);
                // The NOT EXISTS test keys on device, school and article URL only, so the same URL
                // under a new title is still refused.
                cmd.CommandText = "INSERT INTO tbl_MobUserFavorites (IMEI,SchoolURL,FavoriteArticleName,FavoriteArticleURL) select @IMEI, @SchoolURL, @FavoriteArticleName, @FavoriteArticleURL WHERE NOT EXISTS (SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL AND FavoriteArticleURL = @FavoriteArticleURL)";
                cmd.Parameters.AddWithValue("@IMEI", _DeviceId);
                cmd.Parameters.AddWithValue("@SchoolURL", SchoolUrl);
                cmd.Parameters.AddWithValue("@FavoriteArticleName", FavoriteArticleName);
                cmd.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                retVal = cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                // On failure the connection is closed, a toast is shown and the drawer list is
                // left unchanged.
                if (conn != null && conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                return;
            }

            // Before the drawer is bound, only the database row is written; the next BindDrawer
            // reads it back.
            if (retVal > 0 && listDataChild != null)
            {
                // Drops the placeholder, if present, once a real favourite exists.
                listDataChild["FAVORITES"].Remove("Empty");
                // Same "name*url" form that GetFavorites builds.
                listDataChild["FAVORITES"].Add(FavoriteArticleName + "*" + FavoriteArticleURL);
                listAdapter.NotifyDataSetChanged();
            }
            Toast.MakeText(this, retVal > 0 ? "Added to favorites" : "Already in favorites", ToastLength.Short).Show();
        }

        private List<string> GetFavorites()
        {
            List<string> favorites = new List<string>();
            // The @IMEI and @SchoolURL values are bound by Select.
            DataSet ds = Select("SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL");
            if (ds != null)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    favorites.Add(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString() + "*" + ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString());
                }
            }
            if (favorites.Count == 0)
            {
                favorites.Add("Empty");
            }
            return favorites;
        }
        #endregion favourites

        #region database
        /// <summary>
        /// Runs a query with this device and school as @IMEI and @SchoolURL; null on any error.
        /// </summary>
        private DataSet Select(string sql)
        {
            // The connection is never opened here; the data adapter's Fill opens and closes a
            // closed connection itself.
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", _DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolUrl);
                    // @Active is bound for every query, but only the statement using it reads it.
                    cmd.Parameters.AddWithValue("@Active", 1);
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }
            }
            catch (Exception e)
            {
                // Callers treat null as "no data".
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Reads the device's active school and saved text size.
        /// </summary>
        private void GetSchoolFromDatabase()
        {
            // Two statements fill two tables, which is why at least two are required below.
            DataSet ds = Select("SELECT * FROM tbl_MobUserNotification WHERE IMEI = @IMEI AND Active = @Active; SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI");
            if (ds != null && ds.Tables.Count > 1)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Takes the first active row when there are several.
                    SchoolUrl = ds.Tables[0].Rows[0]["SchoolURL"].ToString();
                }
                if (ds.Tables[1].Rows.Count > 0)
                {
                    DisplayTextSize = ds.Tables[1].Rows[0]["DisplayTextSize"].ToString();
                }
            }
        }

        public DataSet GetFontSizeRecord(string DeviceId)
        {
            // Binds _DeviceId through Select; the DeviceId argument is not used.
            return Select("SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI");
        }

        /// <summary>
        /// The categories as "id~name*link", without the hidden ones: from tbl_Category, or, while
        /// that is empty, downloaded from the school's site and stored there first.
        /// </summary>
        private List<string> GetCategaryData(string url)
        {
            List<string> lstCategories = new List<string>();
            DataSet ds = Select("SELECT * FROM tbl_Category");
            // An error or an empty table triggers one download, then the table is read again.
            if (ds == null || ds.Tables[0].Rows.Count == 0)
            {
                SaveCategories(url);
                ds = Select("SELECT * FROM tbl_Category");
            }
            if (ds != null)
            {
                // Hidden names are matched against the lower-case column exactly.
                List<string> lstHidecategory = _SH101Settings.GetListHidecategoryItems();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    if (!lstHidecategory.Exists(x => x == row["CategoryNameLowerCase"].ToString()))
                    {
                        // The "id~name*link" form the drawer's categories group receives.
                        lstCategories.Add(row["CategoryID"].ToString() + "~" + row["CategoryName"].ToString() + "*" + row["CategoryUrl"].ToString());
                    }
                }
            }
            return lstCategories;
        }

        private void SaveCategories(string url)
        {
            try
            {
                string str;
                using (var client = new SH101Settings.WebClientWithTimeout())
                {
                    // Any download, parse or database failure is caught below and leaves the table
                    // as it was, so the list stays empty.
                    str = client.DownloadString(url);
                }
                // Wraps the bare array so JSONObject can parse it.
                JSONArray responseArray = new JSONObject("{\"results\":" + str + "}").GetJSONArray("results");
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    for (var i = 0; i < responseArray.Length(); i++)
                    {
                        SqliteCommand cmd = new SqliteCommand(conn);
                        // A row that conflicts with a table constraint is skipped instead of
                        // failing the whole loop.
                        cmd.CommandText = "INSERT OR IGNORE INTO tbl_Category (CategoryID,CategoryNameLowerCase,CategoryName,CategoryUrl, CategorySlug) select @CategoryID,@CategoryNameLowerCase, @CategoryName, @CategoryUrl, @CategorySlug";
                        cmd.Parameters.AddWithValue("@CategoryID", responseArray.GetJSONObject(i).GetString("id"));
                        // The lower-case copy is what GetCategaryData compares with the hide list.
                        cmd.Parameters.AddWithValue("@CategoryNameLowerCase", responseArray.GetJSONObject(i).GetString("name").ToLower());
                        cmd.Parameters.AddWithValue("@CategoryName", responseArray.GetJSONObject(i).GetString("name"));
                        cmd.Parameters.AddWithValue("@CategoryUrl", responseArray.GetJSONObject(i).GetString("link"));
                        cmd.Parameters.AddWithValue("@CategorySlug", responseArray.GetJSONObject(i).GetString("slug"));
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Marks the statistics row of a tapped notification as opened, for the splash's upload.
        /// </summary>
        private void UpdateNotificationOpened(string GUID)
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    SqliteCommand cmd = new SqliteCommand(conn);
                    // SQLite's datetime() gives UTC, stored as "YYYY-MM-DD HH:MM:SS".
                    cmd.CommandText = "UPDATE tbl_MobNotificationStaticstics SET IsOpened = 1, OpenedTime = strftime('%Y-%m-%d %H:%M:%S', datetime()) WHERE GUID = @GUID";
                    cmd.Parameters.AddWithValue("@GUID", GUID);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
            }
        }
        #endregion database

        void CreateNotificationChannel()
        {
            // Notification channels exist only from Android 8.0 (API 26), so older versions skip
            // this.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }
            var channel = new NotificationChannel(CHANNEL_ID, "School news", NotificationImportance.Default);
            // NotificationManager is the system service that owns the channels.
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Asks before leaving the app, as MainActivity does.
        /// </summary>
        public override void OnBackPressed()
        {
            var builder = new AlertDialog.Builder(this);
            builder.SetTitle("Alert");
            builder.SetMessage("Are you sure you want to exit?");
            builder.SetCancelable(false);
            // FinishAffinity closes this activity and those below it in the task, leaving the app.
            builder.SetPositiveButton("OK", (s, i) => FinishAffinity());
            builder.SetNegativeButton("Cancel", (s, i) => { });
            builder.Show();
        }
    }
}
