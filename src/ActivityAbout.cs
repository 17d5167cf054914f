/*
 * Shows the app's About screen with its version label, plus a slide-in navigation panel holding
 * Settings, Favorites and Categories sections. OnCreate reads the text size, auto-refresh flag and
 * site URL from the launching intent, then replaces the text size with the saved profile row from
 * a local SQLite file. It then loads the category list on a worker thread, either from the local
 * table or by downloading JSON and storing it, and builds the panel back on the UI thread. The
 * profile, reset and delete actions each POST to a remote endpoint first. Each touches the local
 * database only when the reply is a non-empty string other than "0" or a network marker, and
 * returns 1 or a positive count, -1 for a network failure, or 0, which the click handlers turn
 * into dialogs. Everything shares SchoolUrl, DisplayTextSize, IsAutoRefresh, _DeviceId and dbPath,
 * and dbPath must be set before any database method runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static Android.App.ActionBar;
using Android.Support.V4.Widget;
using System.IO;
using Android.Graphics;
using Org.Json;
using Android.Database;
using Android.Database.Sqlite;
using System.Net;
using Mono.Data.Sqlite;
using Environment = System.Environment;
using AlertDialog = Android.App.AlertDialog;
using System.Data;
using Android.Support.V4.Content;
using Android.Net;
using Android.Provider;
using Android.Preferences;
using Newtonsoft.Json;
using Android.Support.V7.App;
using Android.Graphics.Drawables;

namespace SOLRANOR
{
    /// <summary>
    /// Because Orientation and ScreenSize are listed as handled configuration changes, rotating the
    /// device does not recreate the activity, so OnCreate and its background category load are not
    /// repeated on rotation.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon", NoHistory = false, Theme = "@style/MyTheme",ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class ActivityAbout : AppCompatActivity
    {
        /// <summary>
        /// File name only; OnCreate joins it with the Personal folder to form dbPath, which every
        /// SQLite method here uses as its Data Source.
        /// </summary>
        private static String db_file = "db_dalleno.db";
        ExpandableListAdapter listAdapter;
        ExpandableListView expListView;
        /// <summary>
        /// Header titles and their child lists are rebuilt from scratch each time FnGetListData
        /// runs, so the dictionary is never added to twice with the same key.
        /// </summary>
        List<String> listDataHeader;
        Dictionary<String, List<String>> listDataChild;
        /// <summary>
        /// Starts at -1, a value no list index can hold.
        /// </summary>
        private int previousGroup = -1;
        /// <summary>
        /// The panel container; its visibility is the open or closed state that the Home button
        /// toggles and HideNavigationDrawer resets.
        /// </summary>
        LinearLayout ll;
        /// <summary>
        /// Overlay shown together with the panel; tapping it closes the panel through
        /// LlLoader_Click.
        /// </summary>
        LinearLayout llLoader;
        LinearLayout llNavigationPanel;
        ImageView imgClientPortalLogo;
        ProgressDialog _progressDialog;
        /// <summary>
        /// Read from shared preferences under "Device_Unique_Id", with "0" when absent, and sent as
        /// the IMEI value in every web request and SQLite query of this screen.
        /// </summary>
        public static String _DeviceId;
        private string dbPath;
        /// <summary>
        /// Static so other code can reach the spinner; here it is only driven through Refreshing,
        /// never by the pull gesture, because Enabled is turned off in OnCreate.
        /// </summary>
        public static SwipeRefreshLayout refresher;
        SH101Settings _SH101Settings = new SH101Settings();
        /// <summary>
        /// An empty string or the text "Data not available" both mean no site has been chosen;
        /// every navigation handler checks for these two values before building a web-view intent.
        /// </summary>
        string SchoolUrl = "";
        /// <summary>
        /// Holds one of the strings "-2" to "4" so it can be matched against the seven entries of
        /// list to find the slider position; it stays "0" if neither the intent nor the profile row
        /// supplies a value.
        /// </summary>
        string DisplayTextSize = "0";
        string IsAutoRefresh = "0";
        /// <summary>
        /// The seven slider labels "-2" through "4"; a label's index equals the slider progress, so
        /// the value is always the index minus two.
        /// </summary>
        List<String> list;
        int MobUserNotification_ID = 0;
        /// <summary>
        /// Not created until ExpandableListBind runs on the UI thread, after the category load
        /// finishes.
        /// </summary>
        Infteh.ComboSeekBar seekBarTextSize;
        TableRow trNavigationListHome;
        TextView lblListItemAbout;
        RelativeLayout rlListItemAbout;
        TextView lblListItemShareThisApp;
        RelativeLayout rlListItemShareThisApp;
        TextView lblListItemEditNotification;
        RelativeLayout rlListItemEditNotification;
        TextView lblListItemSupport;
        RelativeLayout rlListItemSupport;
        TextView lblListItemResetSettings;
        RelativeLayout rlListItemResetSettings;
        /// <summary>
        /// The three arrow images and three child rows stay null until ExpandableListBind assigns
        /// them; OnOptionsItemSelected checks arrowImageView1 before touching any of them.
        /// </summary>
        ImageView arrowImageView1;
        ImageView arrowImageView2;
        ImageView arrowImageView3;
        TableRow trNavigationListChildsSettings;
        TableRow trNavigationListChildsFavorites;
        TableRow trNavigationListChildsCategories;
        List<TextView> TextViewsList = new List<TextView>();
        /// <summary>
        /// Order matters here. dbPath must be set before GetFontSizeRecord, and the panel widgets
        /// are only looked up later in ExpandableListBind, once the worker thread has the category
        /// list.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityAbout);
            TextView lblAppVersion = FindViewById<TextView>(Resource.Id.lblappVersion);

            // Shows the versionName from the package manifest, for example "Version : 2.1".
            lblAppVersion.Text = "Version : " + GetAppVersionName();
            refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
            _progressDialog = new ProgressDialog(this) { Indeterminate = true };
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);
            TextSizesHolder();

            // Each extra falls back to a default when missing: "0" for text size and auto-refresh,
            // and the "Data not available" marker for the site URL.
            DisplayTextSize = this.Intent.GetStringExtra("DisplayTextSize") ?? "0";
            IsAutoRefresh = this.Intent.GetStringExtra("IsAutoRefresh") ?? "0";
            SchoolUrl = this.Intent.GetStringExtra("MyData") ?? "Data not available";

            this.imgClientPortalLogo = FindViewById<ImageView>(Resource.Id.imgClientPortalLogo);

            Android.Content.Context context = Android.App.Application.Context;
            var prefrence = PreferenceManager.GetDefaultSharedPreferences(context);
            _DeviceId = prefrence.GetString("Device_Unique_Id", "0");
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), db_file);
            // A null DataSet means the query threw, for example when the table does not exist yet;
            // in that case, or when no row matches, the intent or default value is kept.
            DataSet fontSizeRecord = GetFontSizeRecord(_DeviceId);
            if (fontSizeRecord != null && fontSizeRecord.Tables[0].Rows.Count > 0)
            {
                // The saved profile wins over the intent extra, so the slider reflects the last
                // value the server accepted.
                DisplayTextSize = fontSizeRecord.Tables[0].Rows[0]["DisplayTextSize"].ToString();
            }
            llNavigationPanel = FindViewById<LinearLayout>(Resource.Id.llNavigationPanel);
            llNavigationPanel.Click += LlNavigationPanel_Click;
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            // The panel starts hidden; the Home button in OnOptionsItemSelected is what first
            // shows it.
            ll.Visibility = ViewStates.Gone;
            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            llLoader.Click += LlLoader_Click;

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ua_ic_all);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // Disabling the layout blocks the user's pull gesture, but setting Refreshing from
            // code still shows the spinner while categories load.
            refresher.Enabled = false;
            refresher.SetColorScheme(Resource.Color.accent_material_light,
                                Resource.Color.primary_dark_material_light1,
                                Resource.Color.accent_material_dark,
                                Resource.Color.accent_material_light1);

            // Adds the "dots" menu directly to the toolbar; OnCreateOptionsMenu separately
            // inflates activity_main_actions through the support action bar.
            toolbar.InflateMenu(Resource.Menu.dots);
            List<string> lstCategories = new List<string>();
            // The spinner is cleared inside the UI callback below once the panel is bound, and
            // SaveCategiesLocal also clears it on its download path.
            refresher.Refreshing = true;
            // Categories are fetched off the UI thread because GetCategaryData may download over
            // the network and, through SaveCategiesLocal, block while waiting on the UI thread.
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                // With no site chosen the list stays empty, and ExpandableListDataCategories then
                // shows a single "Empty" row.
                if (SchoolUrl != "" && SchoolUrl != "Data not available")
                {
                    if (SchoolUrl != "Data not available")
                    {
                        // The category endpoint is the site URL with a path from the settings
                        // object appended.
                        lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                    }
                }
                // View lookups and handler wiring must run on the UI thread, so binding is posted
                // back here once the list is ready.
                this.RunOnUiThread(() =>
                {
                    ExpandableListBind(lstCategories);
                    refresher.Refreshing = false;
                });
            })).Start();

        }

        /// <summary>
        /// Returns the manifest versionCode widened to double.
        /// </summary>
        public double GetAppVersionCode()
        {
            PackageInfo info = this.PackageManager.GetPackageInfo(this.PackageName, 0);
            return info.VersionCode;
        }
        public string GetAppVersionName()
        {
            PackageInfo info = this.PackageManager.GetPackageInfo(this.PackageName, 0);
            return info.VersionName;
        }

        /// <summary>
        /// Tapping the dimmed overlay closes the panel and restores the default home icon, the same
        /// three steps as HideNavigationDrawer.
        /// </summary>
        private void LlLoader_Click(object sender, EventArgs e)
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ua_ic_all);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.activity_main_actions, menu);
            return base.OnCreateOptionsMenu(menu);
        }
        /// <summary>
        /// Only the toolbar's home button is handled; every other item falls through to the base
        /// class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            switch (id)
            {
                case Android.Resource.Id.Home:
                    // Before ExpandableListBind has run the arrows and child rows are still null,
                    // so the tap is consumed and does nothing until categories have loaded.
                    if (arrowImageView1 == null)
                    {
                        return true;
                    }
                    // Every section is collapsed before the toggle, so the panel always opens with
                    // all three groups closed.
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                    // Opening shows the panel and the overlay and swaps in the ic_points icon;
                    // closing hides both and restores ua_ic_all.
                    if (ll.Visibility == ViewStates.Gone)
                    {
                        llLoader.Visibility = ViewStates.Visible;
                        ll.Visibility = ViewStates.Visible;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_points);
                    }
                    else
                    {
                        llLoader.Visibility = ViewStates.Gone;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ua_ic_all);
                        ll.Visibility = ViewStates.Gone;
                    }
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }
        /// <summary>
        /// Shared close routine used by the Home row and the reset handler.
        /// </summary>
        public void HideNavigationDrawer()
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ua_ic_all);
        }
        private void LlNavigationPanel_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Back never pops just this screen. It asks for confirmation, and OK calls FinishAffinity,
        /// which closes this activity and the activities below it in the same task that share its
        /// affinity.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Are you sure you want to exit?");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", delegate
                {
                    this.FinishAffinity();
                });
                builder.SetNegativeButton("Cancel", delegate { });
                builder.Show();
            }
            catch (Exception ex)
            {
                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
            }
        }
        /// <summary>
        /// Opens the site's home page in the web view with CategoryId "0", passing the site URL as
        /// both SchoolUrlData and MyData.
        /// </summary>
        private void TrNavigationListHome_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                string SchoolUrlData = SchoolUrl;
                Intent i = new Intent(this, typeof(ActivityWebView));
                i.PutExtra("DisplayTextSize", DisplayTextSize);
                i.PutExtra("IsAutoRefresh", IsAutoRefresh);
                i.PutExtra("SchoolUrlData", SchoolUrlData);
                i.PutExtra("MyData", SchoolUrlData);
                string CategoryId = "0";
                i.PutExtra("CategoryId", CategoryId);
                StartActivity(i);
            }
            else
            {
                HideNavigationDrawer();
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", delegate {

                    Finish();
                    StartActivity(typeof(ActivitySplash));
                });
                builder.Show();
            }
            // The slide animation is applied in both branches, even when only the dialog is shown.
            OverridePendingTransition(Resource.Animation.slide_in_left,
           Resource.Animation.slide_out_right);
        }
        /// <summary>
        /// Saves the text size and auto-refresh flag for a device, first on the server and then in
        /// tbl_MobUserProfile. It returns 1 when the server accepted the change and the local write
        /// affected at least one row. It returns -1 when the request failed with ConnectFailure,
        /// Timeout or NameResolutionFailure, and 0 for an empty or "0" reply, any other failure, or
        /// a local SQLite error. Blocking network I/O, so callers run it on a worker thread.
        /// </summary>
        public int InsertMobUserProfile(string IMEI, int DisplayTextSize, int IsAutoRefresh)
        {
            int res = 0;
            string strResponse = "";
            using (SH101Settings.WebClientWithTimeout2 client = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
                    // Values travel in the query string and the POST body is empty; for IMEI
                    // "abc", size 2 and refresh 0 the query is
                    // ?IMEI=abc&DisplayTextSize=2&IsAutoRefresh=0&AppID= followed by the app id.
                    string strUrl = _SH101Settings.InsertUserProfileUrl + "?IMEI=" + IMEI + "&DisplayTextSize=" + DisplayTextSize.ToString() + "&IsAutoRefresh=" + IsAutoRefresh.ToString() + "&AppID=" + _SH101Settings.AppId;
                    strResponse = client.UploadString(strUrl, "POST", "");
                    if (strResponse == "" || strResponse == "0")
                    {
                    }
                }
                catch (WebException ex)
                {
                    // The three connection-level statuses become marker strings that the checks
                    // below turn into -1; every other web error becomes an empty reply and ends as
                    // 0.
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strResponse = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strResponse = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strResponse = "NameResolutionFailure";
                    }
                    else
                    {
                        strResponse = "";
                    }
                }
                catch (Exception ex)
                {
                    strResponse = "";
                }
            }
            // Success needs a reply that is neither empty nor "0" nor one of the three network
            // markers; any other text the server returns counts as accepted.
            if (strResponse != "" && strResponse != "0" && strResponse != "ConnectFailure" && strResponse != "Timeout" && strResponse != "NameResolutionFailure")
            {
                SqliteConnection con = null;
                try
                {
                    con = new SqliteConnection("Data Source=" + dbPath);
                    con.Open();
                    // The first statement adds a row only when none exists for this IMEI, and the
                    // second then overwrites both values, so the table ends with one row per
                    // device whether or not a row was there before.
                    string sql = "INSERT OR IGNORE INTO tbl_MobUserProfile (IMEI,DisplayTextSize,IsAutoRefresh) select @IMEI, @DisplayTextSize, @IsAutoRefresh WHERE NOT EXISTS (SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI); Update tbl_MobUserProfile SET DisplayTextSize = @DisplayTextSize,IsAutoRefresh = @IsAutoRefresh WHERE IMEI = @IMEI";
                    var command = new SqliteCommand(con);
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@IMEI", IMEI);
                    command.Parameters.AddWithValue("@DisplayTextSize", DisplayTextSize);
                    command.Parameters.AddWithValue("@IsAutoRefresh", IsAutoRefresh);
                    res = command.ExecuteNonQuery();
                    con.Close();
                    // Any positive affected-row count is reduced to 1, the value the slider
                    // handler checks for.
                    if (res > 0)
                    {
                        res = 1;
                    }
                }
                catch (Exception ex)
                {
                    res = 0;
                    if (con != null)
                    {
                        if (con.State != ConnectionState.Closed)
                        {
                            con.Close();
                        }
                    }
                }
            }
            else if (strResponse != "" && strResponse != "0")
            {
                res = -1;
            }
            else
            {
                res = 0;
            }
            return res;
        }

        /// <summary>
        /// Runs when the user moves the text-size slider. It saves the new size on a worker thread
        /// behind a modal progress dialog, keeps the value on success, and moves the slider back to
        /// the last saved position on any failure.
        /// </summary>
        private void SeekBarTextSize_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            // Progress set from code, such as the rollback below or the initial position in
            // ExpandableListBind, does not come from the user, so this early return stops those
            // changes from sending another save.
            if (!e.FromUser)
            {
                return;
            }
            _progressDialog.Show();
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                int ProgressValue = 0;
                // Maps slider index to stored size as index minus two: 0 becomes -2, 2 becomes 0,
                // and 5 becomes 3. An index outside 0 to 6 leaves the value at 0.
                switch (e.Progress)
                {
                    case 0:
                        ProgressValue = -2;
                        break;
                    case 1:
                        ProgressValue = -1;
                        break;
                    case 2:
                        ProgressValue = 0;
                        break;
                    case 3:
                        ProgressValue = 1;
                        break;
                    case 4:
                        ProgressValue = 2;
                        break;
                    case 5:
                        ProgressValue = 3;
                        break;
                    case 6:
                        ProgressValue = 4;
                        break;
                }
                int i = 0;
                // IsAutoRefresh is sent unchanged, so only the text size changes on the server.
                i = InsertMobUserProfile(_DeviceId, ProgressValue, Convert.ToInt32(IsAutoRefresh));
                this.RunOnUiThread(() =>
                {
                    if (i == 1)
                    {
                        // DisplayTextSize is only updated after a confirmed save, so later intents
                        // and rollbacks use the last accepted value.
                        this.DisplayTextSize = ProgressValue.ToString();
                    }
                    else if (i == -1)
                    {
                        // Moves the slider back to the previous value's index; for DisplayTextSize
                        // "1" this is index 3. FindIndex gives -1 when the string is not one of
                        // the seven labels.
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                        AlertDialog.Builder builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", delegate { });
                        builder.Show();
                    }
                    else
                    {
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                    }
                    _progressDialog.Hide();
                });
            })).Start();
        }

        /// <summary>
        /// Restarts this screen with only the site URL. The new instance therefore begins with text
        /// size and auto-refresh at their "0" defaults, although its own OnCreate then reloads the
        /// size from the profile table.
        /// </summary>
        private void LblListItemAbout_Click(object sender, EventArgs e)
        {
            rlListItemAbout.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            lblListItemAbout.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            Intent i = new Intent(this, typeof(ActivityAbout));
            i.PutExtra("MyData", SchoolUrl);
            // NewTask is set because the intent is started from the application context rather
            // than from this activity.
            i.SetFlags(ActivityFlags.NewTask);
            this.Finish();
            Application.Context.StartActivity(i);
        }

        /// <summary>
        /// Opens the system share chooser with the app's sharing title as subject and its link as
        /// body. The brief worker-thread pause lets the highlighted row background draw before the
        /// chooser is built on the UI thread and the row is set back to its normal color.
        /// </summary>
        private void LblListItemShareThisApp_Click(object sender, EventArgs e)
        {
            lblListItemShareThisApp.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            rlListItemShareThisApp.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                System.Threading.Thread.Sleep(100);
                RunOnUiThread(() =>
                {
                    String shareContent = "";
                    shareContent = _SH101Settings.AppSharingTitle;
                    Intent sharingIntent = new Intent(Intent.ActionSend);
                    sharingIntent.SetType("text/plain");
                    String shareBody = _SH101Settings.AppSharingLink;
                    sharingIntent.PutExtra(Intent.ExtraSubject, shareContent);
                    sharingIntent.PutExtra(Intent.ExtraText, shareBody);
                    Intent chooser = Intent.CreateChooser(sharingIntent, "Share via");
                    chooser.SetFlags(ActivityFlags.NewTask);
                    Application.Context.StartActivity(chooser);
                    _progressDialog.Hide();
                    lblListItemShareThisApp.SetBackgroundResource(Resource.Color.ListItemBackgroundColor_Normal);
                    rlListItemShareThisApp.SetBackgroundResource(Resource.Color.ListItemBackgroundColor_Normal);
                });
            })).Start();
        }

        /// <summary>
        /// Opens the notification settings screen only when a site is chosen; otherwise it shows an
        /// alert and restores the row's child background when OK is pressed.
        /// </summary>
        private void LblListItemEditNotification_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                Intent i = new Intent(this, typeof(ActivityNotification));
                i.PutExtra("MyData", SchoolUrl);
                i.SetFlags(ActivityFlags.NewTask);
                this.Finish();
                Application.Context.StartActivity(i);
            }
            else
            {
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", delegate
                {
                    rlListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                    lblListItemEditNotification.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                });
                builder.Show();
            }
        }

        /// <summary>
        /// Finishes this screen and opens the support screen, passing only the site URL.
        /// </summary>
        private void LblListItemSupport_Click(object sender, EventArgs e)
        {
            rlListItemSupport.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            lblListItemSupport.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
            Intent i = new Intent(this, typeof(ActivitySpport));
            i.PutExtra("MyData", SchoolUrl);
            i.SetFlags(ActivityFlags.NewTask);
            this.Finish();
            Application.Context.StartActivity(i);
        }

        /// <summary>
        /// Removes the app's cache directory, the web view's Cache and Local Storage directories,
        /// and the two web view databases, all found under the app data directory that is the
        /// parent of FilesDir. The context argument is used only for DeleteDatabase; the paths come
        /// from this activity. Any exception is reported with a short toast.
        /// </summary>
        public void trimCache(Context context)
        {
            try
            {
                string cachePath = this.FilesDir.Parent + "/cache";
                Java.IO.File dir = new Java.IO.File(cachePath);
                // Only existing directories are removed; a missing path is skipped.
                if (dir != null && dir.IsDirectory)
                {
                    deleteDir(dir);
                }

                string cachePath1 = this.FilesDir.Parent + "/app_webview/Cache";
                Java.IO.File dir1 = new Java.IO.File(cachePath1);

                string cachePath2 = this.FilesDir.Parent + "/app_webview/Local Storage";
                Java.IO.File dir2 = new Java.IO.File(cachePath2);
                if (dir1 != null && dir1.IsDirectory)
                {
                    deleteDir(dir1);
                }
                if (dir2 != null && dir2.IsDirectory)
                {
                    deleteDir(dir2);
                }
                context.DeleteDatabase("webview.db");
                context.DeleteDatabase("webviewCache.db");
            }
            catch (Exception ex)
            {
                Toast.MakeText(this, "Error : Data & catch are not cleared", ToastLength.Short).Show();
            }
        }
        /// <summary>
        /// Deletes a file, or a directory tree depth-first, because a directory can only be deleted
        /// once it is empty. It stops and returns false at the first child that cannot be removed,
        /// leaving the rest in place. A plain file skips the loop and goes straight to Delete.
        /// </summary>
        public Boolean deleteDir(Java.IO.File dir)
        {

            if (dir != null && dir.IsDirectory)
            {
                String[] children = dir.List();
                foreach (String child in children)
                {
                    bool success = deleteDir(new Java.IO.File(dir, child));
                    if (!success)
                    {
                        return false;
                    }
                }
            }
            return dir.Delete();
        }
        /// <summary>
        /// Resets a device's data on the server, then deletes the local database file, the cached
        /// client logo and the web view caches. It returns 1 when the server accepted the reset and
        /// the database file is gone, -1 for a connection, timeout or name-resolution failure, and
        /// 0 otherwise, including when the file still exists after deletion. Blocking, so the reset
        /// handler calls it on a worker thread.
        /// </summary>
        public int ResetMobUser(string DeviceId)
        {
            int res = 0;
            string strResponse = "";
            using (SH101Settings.WebClientWithTimeout client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {

                    // Only the device id and app id are sent, in the query string, with an empty
                    // POST body.
                    string strUrl = _SH101Settings.ResetMobUser + "?IMEI=" + DeviceId + "&AppID=" + _SH101Settings.AppId;
                    strResponse = client.UploadString(strUrl, "POST", "");

                    if (strResponse == "" || strResponse == "0")
                    {
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strResponse = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strResponse = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strResponse = "NameResolutionFailure";
                    }
                    else
                    {
                        strResponse = "";
                    }
                }
                catch (Exception ex)
                {
                    strResponse = "";
                }
            }
            if (strResponse != "" && strResponse != "0" && strResponse != "ConnectFailure" && strResponse != "Timeout" && strResponse != "NameResolutionFailure")
            {
                // File.Delete does not throw for a missing file, so the Exists check that follows
                // is what decides success.
                File.Delete(dbPath);
                if (File.Exists(dbPath))
                {
                    res = 0;
                }
                else
                {
                    // Clearing SchoolUrl makes every navigation handler on this instance treat the
                    // site as not chosen.
                    SchoolUrl = "";
                    res = 1;
                    var cachedFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), "client_logo.png");
                    var exists = System.IO.File.Exists(cachedFilePath);
                    if (exists)
                    {
                        System.IO.File.Delete(cachedFilePath);
                    }
                    // Cache clearing runs only after the database file is confirmed gone.
                    trimCache(this);
                }
            }
            else if (strResponse != "" && strResponse != "0")
            {
                res = -1;
            }
            else
            {
                res = 0;
            }
            return res;
        }
        /// <summary>
        /// Runs when the user taps Reset Settings. After confirmation it calls ResetMobUser on a
        /// worker thread. Success relaunches the splash screen, -1 shows the no-connection dialog,
        /// and 0 shows an error toast. Every path that does not leave the screen restores the row's
        /// child background.
        /// </summary>
        private void LblListItemResetSettings_Click(object sender, EventArgs e)
        {
            // The panel is closed first, so the dialogs appear over the plain screen.
            HideNavigationDrawer();
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);

                try
                {
                    AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Alert");
                    builder.SetMessage("Are you sure you want to reset all settings and remove all favorites?");
                    builder.SetCancelable(false);
                    // The progress dialog is shown on the UI thread before the worker starts and
                    // hidden in the UI callback before the result is handled.
                    builder.SetPositiveButton("OK", delegate
                    {
                        _progressDialog.Show();
                        new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                        {
                            int i = 0;
                            i = ResetMobUser(_DeviceId);
                            this.RunOnUiThread(() =>
                            {
                                _progressDialog.Hide();
                                // Any positive result counts as success; the splash screen starts
                                // from the application context with NewTask after this activity
                                // finishes.
                                if (i > 0)
                                {
                                    AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                                    builder1.SetTitle("Reset Complete");
                                    builder1.SetCancelable(false);
                                    builder1.SetPositiveButton("OK", delegate
                                    {
                                        try
                                        {

                                            Intent inte = new Intent(this, typeof(ActivitySplash));
                                            inte.SetFlags(ActivityFlags.NewTask);
                                            this.Finish();
                                            Android.App.Application.Context.StartActivity(inte);
                                        }
                                        catch (Exception ex)
                                        {
                                            rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                            lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                            Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                        }
                                    });
                                    builder1.Show();
                                }
                                else if (i == -1)
                                {
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                    AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                                    builder1.SetTitle("Error");
                                    builder1.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                    builder1.SetCancelable(false);
                                    builder1.SetNegativeButton("OK", delegate { });
                                    builder1.Show();
                                }
                                else
                                {
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                }
                            });
                        })).Start();
                    });
                    builder.SetNegativeButton("Cancel", delegate
                    {
                        rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                        lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                    });
                    builder.Show();
                }
                catch (Exception ex)
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
            else
            {
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", delegate
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
                });
                builder.Show();
            }
        }

        /// <summary>
        /// Builds the navigation panel once categories are known. It finds the Home row, slider,
        /// settings rows, arrows and section rows, wires their handlers, fills the Favorites and
        /// Categories sections, and attaches the accordion behavior. It must run on the UI thread,
        /// and it assigns the fields that OnOptionsItemSelected checks for null.
        /// </summary>
        private void ExpandableListBind(List<string> lstCategories)
        {
            trNavigationListHome = FindViewById<TableRow>(Resource.Id.trNavigationListHome);
            trNavigationListHome.Click += TrNavigationListHome_Click;
            seekBarTextSize = (Infteh.ComboSeekBar)FindViewById(Resource.Id.seekBarTextSize);
            // The same seven strings the slider shows; the slider's progress is the index into
            // this list.
            list = new List<string>();
            list.Add("-2");
            list.Add("-1");
            list.Add("0");
            list.Add("1");
            list.Add("2");
            list.Add("3");
            list.Add("4");
            seekBarTextSize.SetAdapter(list);
            seekBarTextSize.SetColor(Color.ParseColor("#28b7ea"));
            seekBarTextSize.SetBackgroundResource(Resource.Color.ListItemChildBackgroundColor);
            // The initial position is set before the ProgressChanged handler is attached, so it
            // cannot start a save; for DisplayTextSize "-1" this is index 1.
            seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
            seekBarTextSize.ProgressChanged += SeekBarTextSize_ProgressChanged;


            lblListItemAbout = FindViewById<TextView>(Resource.Id.lblListItemAbout);
            rlListItemAbout = FindViewById<RelativeLayout>(Resource.Id.rlListItemAbout);
            lblListItemAbout.Click += LblListItemAbout_Click;

            lblListItemShareThisApp = FindViewById<TextView>(Resource.Id.lblListItemShareThisApp);
            rlListItemShareThisApp = FindViewById<RelativeLayout>(Resource.Id.rlListItemShareThisApp);
            lblListItemShareThisApp.Click += LblListItemShareThisApp_Click;

            lblListItemEditNotification = FindViewById<TextView>(Resource.Id.lblListItemEditNotification);
            rlListItemEditNotification = FindViewById<RelativeLayout>(Resource.Id.rlListItemEditNotification);
            lblListItemEditNotification.Click += LblListItemEditNotification_Click;

            lblListItemSupport = FindViewById<TextView>(Resource.Id.lblListItemSupport);
            rlListItemSupport = FindViewById<RelativeLayout>(Resource.Id.rlListItemSupport);
            lblListItemSupport.Click += LblListItemSupport_Click;

            lblListItemResetSettings = FindViewById<TextView>(Resource.Id.lblListItemResetSettings);
            rlListItemResetSettings = FindViewById<RelativeLayout>(Resource.Id.rlListItemResetSettings);
            lblListItemResetSettings.Click += LblListItemResetSettings_Click;

            arrowImageView1 = FindViewById<ImageView>(Resource.Id.imgpExpandSettingsArrow);
            arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
            arrowImageView2 = FindViewById<ImageView>(Resource.Id.imgpExpandFavoritesArrow);
            arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
            arrowImageView3 = FindViewById<ImageView>(Resource.Id.imgpExpandCategoriesArrow);
            arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
            TableRow trNavigationListSettings = FindViewById<TableRow>(Resource.Id.trNavigationListSettings);
            TableRow trNavigationListFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListFavorites);
            TableRow trNavigationListCategories = FindViewById<TableRow>(Resource.Id.trNavigationListCategories);
            trNavigationListChildsSettings = FindViewById<TableRow>(Resource.Id.trNavigationListChildsSettings);
            trNavigationListChildsFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListChildsFavorites);
            trNavigationListChildsCategories = FindViewById<TableRow>(Resource.Id.trNavigationListChildsCategories);
            // Favorites are read from the local database, while categories come from the list
            // fetched on the worker thread.
            ExpandableListDataFavorites();
            ExpandableListDataCategories(lstCategories);
            // The three header rows act as an accordion. Opening one section closes the other two
            // and points only its arrow down, and tapping the open section closes all three.
            trNavigationListSettings.Click += delegate
            {
                if (trNavigationListChildsSettings.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_down);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Visible;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };
            trNavigationListFavorites.Click += delegate
            {
                if (trNavigationListChildsFavorites.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_down);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Visible;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };
            trNavigationListCategories.Click += delegate
            {
                if (trNavigationListChildsCategories.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_down);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Visible;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView2.SetImageResource(Resource.Drawable.ua_ic_up);
                    arrowImageView3.SetImageResource(Resource.Drawable.ua_ic_up);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };
        }

        /// <summary>
        /// Converts density-independent pixels to pixels with the display density; at density 2.0,
        /// 15 dp becomes 30 px, and Convert.ToInt32 at the call sites rounds the result.
        /// </summary>
        public static float pxFromDp(Context context, float dp)
        {
            return dp * context.Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// Removes one favorite, first on the server and then from tbl_MobUserFavorites for the
        /// given URL, device and site. It returns the number of local rows deleted, which may be 0
        /// even when the server accepted, -1 for the three network failures, and 0 for an empty or
        /// "0" reply, other errors or a local SQLite error. Blocking, so it runs on a worker
        /// thread.
        /// </summary>
        public int DeleteData(string FavoriteArticleURL, string DeviceId, string SchoolURL)
        {

            int res = 0;
            string strResponse = "";
            using (SH101Settings.WebClientWithTimeout2 client = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {

                    // The article URL is percent-escaped because its own "?", "&" and "="
                    // characters would otherwise split this query string.
                    string strUrl = _SH101Settings.DeleteUserFavorites + "?IMEI=" + DeviceId + "&FavoriteArticleURL=" + System.Uri.EscapeDataString(FavoriteArticleURL) + "&AppID=" + _SH101Settings.AppId;
                    strResponse = client.UploadString(strUrl, "POST", "");

                    if (strResponse == "" || strResponse == "0")
                    {
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strResponse = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strResponse = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strResponse = "NameResolutionFailure";
                    }
                    else
                    {
                        strResponse = "";
                    }
                }
                catch (Exception ex)
                {
                    strResponse = "";
                }
            }
            if (strResponse != "" && strResponse != "0" && strResponse != "ConnectFailure" && strResponse != "Timeout" && strResponse != "NameResolutionFailure")
            {
                SqliteConnection con = null;
                try
                {
                    con = new SqliteConnection("Data Source=" + dbPath);
                    con.Open();
                    // All three columns must match, so a favorite saved under a different site or
                    // device is not removed.
                    string sql = "DELETE FROM tbl_MobUserFavorites WHERE FavoriteArticleURL = @FavoriteArticleURL AND IMEI = @IMEI AND SchoolURL = @SchoolURL";
                    var command = new SqliteCommand(con);
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                    command.Parameters.AddWithValue("@IMEI", DeviceId);
                    command.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    res = command.ExecuteNonQuery();
                    con.Close();
                }
                catch (Exception ex)
                {
                    res = 0;
                    if (con != null)
                    {
                        if (con.State != ConnectionState.Closed)
                        {
                            con.Close();
                        }
                    }
                }
            }
            else if (strResponse != "" && strResponse != "0")
            {
                res = -1;
            }
            else
            {
                res = 0;
            }
            return res;
        }

        /// <summary>
        /// Upper-cases only the first character and leaves the rest unchanged: "news today" becomes
        /// "News today". Null or empty input is returned as it is.
        /// </summary>
        public string CapitalizeFirstLetter(string s)
        {
            // Check for empty string.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            // Return char and concat substring.
            else if (s.Length == 1)
            {
                return s.ToUpper();
            }

            return s.Remove(1).ToUpper() + s.Substring(1);
        }
        /// <summary>
        /// Rebuilds the Favorites section from tbl_MobUserFavorites for the current device and
        /// site. Each favorite becomes a row with a name cell, which opens the article, and a red
        /// Delete cell. A query that fails, finds no rows, or throws while building shows a single
        /// "Empty" row instead. Existing children are removed first, so calling it again after a
        /// delete refreshes the list.
        /// </summary>
        private void ExpandableListDataFavorites()
        {
            TableLayout childFavorites = (TableLayout)FindViewById(Resource.Id.childFavorites);
            childFavorites.RemoveAllViews();

            try
            {
                DataSet ds = new DataSet();
                ds = GetRecord(_DeviceId, SchoolUrl);

                if (ds != null && ds.Tables.Count > 0)
                {

                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int x = 0; x < ds.Tables[0].Rows.Count; x++)
                        {
                            TableRow row = new TableRow(this);
                            row.ContentDescription = "trNavigationListSubChildsFavorites";
                            row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                            // Padding is converted from dp so the spacing looks the same at every
                            // screen density.
                            row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 0, Convert.ToInt32(pxFromDp(this, 1)));

                            RelativeLayout rlChildFavorites = new RelativeLayout(this);
                            rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                            TextView tvChildItemFavorites = new TextView(this);
                            tvChildItemFavorites.Gravity = GravityFlags.Left;
                            tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 4)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 170)));
                            // The row's database id becomes the view id so the Delete cell can be
                            // placed RightOf it below; a value that is not an integer throws and
                            // sends the whole section to the "Empty" row in the catch block.
                            tvChildItemFavorites.Id = Convert.ToInt32(ds.Tables[0].Rows[x]["MobUserFavorites_ID"].ToString());
                            tvChildItemFavorites.TextSize = 17;
                            tvChildItemFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                            // The article URL is kept in ContentDescription, and the click
                            // handlers read it back from there.
                            tvChildItemFavorites.ContentDescription = ds.Tables[0].Rows[x]["FavoriteArticleURL"].ToString();
                            tvChildItemFavorites.Text = CapitalizeFirstLetter(ds.Tables[0].Rows[x]["FavoriteArticleName"].ToString());
                            rlChildFavorites.AddView(tvChildItemFavorites);

                            TextView tvChildItemDeleteFavorites = new TextView(this);
                            tvChildItemDeleteFavorites.Gravity = GravityFlags.Center;
                            tvChildItemDeleteFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemDeleteFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 70)));
                            tvChildItemDeleteFavorites.TextSize = 17;
                            tvChildItemDeleteFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                            tvChildItemDeleteFavorites.SetBackgroundColor(Color.ParseColor("#ee2f29"));
                            tvChildItemDeleteFavorites.ContentDescription = ds.Tables[0].Rows[x]["FavoriteArticleURL"].ToString();
                            tvChildItemDeleteFavorites.Text = "Delete";
                            rlChildFavorites.AddView(tvChildItemDeleteFavorites);

                            row.AddView(rlChildFavorites);
                            // The cast relies on AddView above having given the Delete cell
                            // RelativeLayout parameters; reading LayoutParameters before it is
                            // added to the RelativeLayout would not yield them.
                            RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)tvChildItemDeleteFavorites.LayoutParameters;
                            lp.AddRule(LayoutRules.RightOf, tvChildItemFavorites.Id);
                            lp.AddRule(LayoutRules.CenterVertical);
                            tvChildItemDeleteFavorites.LayoutParameters = lp;
                            childFavorites.AddView(row);
                            // Opens the saved article in the web view and finishes this screen;
                            // the article URL goes in MyData and the site URL in SchoolUrlData.
                            rlChildFavorites.Click += delegate
                            {
                                rlChildFavorites.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                tvChildItemFavorites.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                string MyData = tvChildItemFavorites.ContentDescription;
                                Intent i = new Intent(this, typeof(ActivityWebView));
                                i.PutExtra("DisplayTextSize", DisplayTextSize);
                                i.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                i.PutExtra("MyData", MyData);
                                i.PutExtra("SchoolUrlData", SchoolUrl);
                                i.SetFlags(ActivityFlags.NewTask);
                                this.Finish();
                                Application.Context.StartActivity(i);

                            };
                            // Deletes this favorite on a worker thread behind the progress dialog.
                            // A positive result rebuilds the section, -1 shows the no-connection
                            // dialog, and 0 changes nothing on screen.
                            tvChildItemDeleteFavorites.Click += delegate
                            {
                                try
                                {
                                    _progressDialog.Show();
                                    new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                    {
                                        int i = 0;
                                        // The article URL is read back from the Delete cell's
                                        // ContentDescription, set when the row was built.
                                        i = DeleteData(tvChildItemDeleteFavorites.ContentDescription, _DeviceId, SchoolUrl);
                                        RunOnUiThread(() =>
                                        {
                                            if (i > 0)
                                            {
                                                // Re-running the builder removes all rows and reads
                                                // the table again, so the deleted entry disappears.
                                                ExpandableListDataFavorites();
                                            }
                                            else if (i == -1)
                                            {
                                                AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
                                                builder1.SetTitle("Error");
                                                builder1.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                                builder1.SetCancelable(false);
                                                builder1.SetNegativeButton("OK", delegate { });
                                                builder1.Show();
                                            }
                                            _progressDialog.Hide();
                                        });
                                    })).Start();
                                }
                                catch (Exception ex)
                                {
                                }
                            };
                        }
                    }
                    else
                    {

                        // Placeholder row shown when the favorites table has no matching rows; its
                        // id 0 and empty ContentDescription make it inert, since no click handler
                        // is attached.
                        TableRow row = new TableRow(this);
                        row.ContentDescription = "trNavigationListSubChildsFavorites";
                        row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                        row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

                        RelativeLayout rlChildFavorites = new RelativeLayout(this);
                        rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                        TextView tvChildItemFavorites = new TextView(this);
                        tvChildItemFavorites.Gravity = GravityFlags.Left;
                        tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                        tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                        tvChildItemFavorites.Id = 0;
                        tvChildItemFavorites.TextSize = 17;
                        tvChildItemFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                        tvChildItemFavorites.ContentDescription = "";
                        tvChildItemFavorites.Text = "Empty";
                        rlChildFavorites.AddView(tvChildItemFavorites);


                        row.AddView(rlChildFavorites);
                        childFavorites.AddView(row);
                    }
                }
                else
                {
                    // Same placeholder for when GetRecord returned null or no table.
                    TableRow row = new TableRow(this);
                    row.ContentDescription = "trNavigationListSubChildsFavorites";
                    row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                    row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

                    RelativeLayout rlChildFavorites = new RelativeLayout(this);
                    rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                    TextView tvChildItemFavorites = new TextView(this);
                    tvChildItemFavorites.Gravity = GravityFlags.Left;
                    tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                    tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                    tvChildItemFavorites.Id = 0;
                    tvChildItemFavorites.TextSize = 17;
                    tvChildItemFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                    tvChildItemFavorites.ContentDescription = "";
                    tvChildItemFavorites.Text = "Empty";
                    rlChildFavorites.AddView(tvChildItemFavorites);


                    row.AddView(rlChildFavorites);
                    childFavorites.AddView(row);
                }
            }
            catch (Exception ex)
            {
                // Same placeholder when building the rows throws, for example on an id that is not
                // an integer.
                TableRow row = new TableRow(this);
                row.ContentDescription = "trNavigationListSubChildsFavorites";
                row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

                RelativeLayout rlChildFavorites = new RelativeLayout(this);
                rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                TextView tvChildItemFavorites = new TextView(this);
                tvChildItemFavorites.Gravity = GravityFlags.Left;
                tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                tvChildItemFavorites.Id = 0;
                tvChildItemFavorites.TextSize = 17;
                tvChildItemFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                tvChildItemFavorites.ContentDescription = "";
                tvChildItemFavorites.Text = "Empty";
                rlChildFavorites.AddView(tvChildItemFavorites);


                row.AddView(rlChildFavorites);
                childFavorites.AddView(row);
            }
        }


        /// <summary>
        /// Fills the Categories section from strings of the form "id~name*link". For "12~Sports
        /// &amp;amp; Games*L" the row gets view id 12, text "Sports &amp; Games" and
        /// ContentDescription "L". A null or empty list, or one containing the entry "Empty", shows
        /// a single "Empty" row. Exceptions are thrown on to the caller.
        /// </summary>
        private void ExpandableListDataCategories(List<string> lstCategories)
        {
            TableLayout childCategories = (TableLayout)FindViewById(Resource.Id.childCategories);
            // Old rows are removed first, because SaveCategiesLocal may already have added rows to
            // this same layout while downloading.
            childCategories.RemoveAllViews();
            try
            {
                if (lstCategories != null && lstCategories.Count > 0 && !lstCategories.Contains("Empty"))
                {
                    for (int j = 0; j < lstCategories.Count; j++)
                    {
                        TableRow row = new TableRow(this);
                        row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                        row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                        RelativeLayout rlChildCategories = new RelativeLayout(this);
                        rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                        TextView tvChildItemCategories = new TextView(this);
                        tvChildItemCategories.Gravity = GravityFlags.Left;
                        tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                        tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                        tvChildItemCategories.TextSize = 17;
                        tvChildItemCategories.SetTextColor(Color.ParseColor("#a9a9b3"));
                        // The part before "~" is the id, and the rest is split again at "*" into
                        // display name and link.
                        var CategoryIdUrl = lstCategories[j].Split('~');
                        tvChildItemCategories.Id = Convert.ToInt32(CategoryIdUrl[0].Trim());
                        var CategoryNameUrl = CategoryIdUrl[1].Split('*');
                        // The server sends "&" as the entity "&amp;" in names, so it is decoded
                        // here for display.
                        tvChildItemCategories.Text = CategoryNameUrl[0].Replace("&amp;", "&");
                        tvChildItemCategories.ContentDescription = CategoryNameUrl[1];
                        rlChildCategories.AddView(tvChildItemCategories);

                        row.AddView(rlChildCategories);
                        childCategories.AddView(row);

                        // Opens the category in the web view only when a site is chosen; taps made
                        // without a site do nothing.
                        tvChildItemCategories.Click += delegate
                        {
                            if (SchoolUrl != "" && SchoolUrl != "Data not available")
                            {
                                rlChildCategories.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                tvChildItemCategories.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                string MyData = tvChildItemCategories.ContentDescription;
                                Intent i = new Intent(this, typeof(ActivityWebView));
                                i.PutExtra("DisplayTextSize", DisplayTextSize);
                                i.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                i.PutExtra("MyData", MyData);
                                i.PutExtra("SchoolUrlData", SchoolUrl);
                                string CategoryId = "0";
                                // A row whose id is 0 sends CategoryId "0", the same value the
                                // Home row sends.
                                if (tvChildItemCategories.Id != 0)
                                {
                                    CategoryId = tvChildItemCategories.Id.ToString();
                                }
                                i.PutExtra("CategoryId", CategoryId);
                                i.SetFlags(ActivityFlags.NewTask);
                                Application.Context.StartActivity(i);
                            }
                        };
                    }
                }
                else
                {
                    // Placeholder row with id 0 and no click handler.
                    TableRow row = new TableRow(this);
                    row.ContentDescription = "trNavigationListSubChildsCategories";
                    row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                    row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

                    RelativeLayout rlChildCategories = new RelativeLayout(this);
                    rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                    TextView tvChildItemCategories = new TextView(this);
                    tvChildItemCategories.Gravity = GravityFlags.Left;
                    tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                    tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                    tvChildItemCategories.Id = 0;
                    tvChildItemCategories.TextSize = 17;
                    tvChildItemCategories.SetTextColor(Color.ParseColor("#a9a9b3"));
                    tvChildItemCategories.ContentDescription = "";
                    tvChildItemCategories.Text = "Empty";
                    rlChildCategories.AddView(tvChildItemCategories);

                    row.AddView(rlChildCategories);
                    childCategories.AddView(row);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Builds the header list HOME, SETTINGS, FAVORITES, CATEGORIES and a child list for each.
        /// HOME is empty, and SETTINGS holds the six fixed labels. FAVORITES holds "name*url"
        /// entries from the database, "Empty" when no rows match, or six placeholder titles when
        /// the query failed. CATEGORIES is the list passed in. Exceptions from the favorites query
        /// are thrown on to the caller.
        /// </summary>
        private void FnGetListData(List<string> lstCategories)
        {
            listDataHeader = new List<String>();
            listDataChild = new Dictionary<string, List<string>>();
            listDataHeader.Add("HOME");
            listDataHeader.Add("SETTINGS");
            listDataHeader.Add("FAVORITES");
            listDataHeader.Add("CATEGORIES");
            List<string> lstHome = new List<string>();
            List<string> lstSettings = new List<string>();
            lstSettings.Add("Display Text Size");
            lstSettings.Add("About");
            lstSettings.Add("Share this App");
            lstSettings.Add("Edit Notifications");
            lstSettings.Add("Support");
            lstSettings.Add("Reset Settings");
            List<string> lstFavorites = new List<string>();
            try
            {
                DataSet ds = new DataSet();
                ds = GetRecord(_DeviceId, SchoolUrl);
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            lstFavorites.Add(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString() + "*" + ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString());
                        }
                    }
                    else
                    {
                        lstFavorites.Add("Empty");
                    }
                }
                else
                {
                    lstFavorites.Add("1. Title Name 1");
                    lstFavorites.Add("2. Title Name 2");
                    lstFavorites.Add("3. Title Name 3");
                    lstFavorites.Add("4. Title Name 4");
                    lstFavorites.Add("5. Title Name 5");
                    lstFavorites.Add("6. Title Name 6");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            listDataChild.Add(listDataHeader[0], lstHome);
            listDataChild.Add(listDataHeader[1], lstSettings);
            listDataChild.Add(listDataHeader[2], lstFavorites);
            listDataChild.Add(listDataHeader[3], lstCategories);
        }
        /// <summary>
        /// Reads every row of tbl_Category, with the "campus" slug first and all others after it in
        /// table order. Fill opens and closes the connection itself, which is why Open is never
        /// called here. Returns null if the query throws, for example when the table is missing.
        /// </summary>
        public DataSet GetCategories()
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection con = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(con);
                string sql = "SELECT * FROM tbl_Category where CategorySlug = 'campus' UNION ALL SELECT * FROM tbl_Category where CategorySlug <> 'campus'";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                ds = null;
            }
            return ds;
        }
        /// <summary>
        /// Downloads the category JSON array and replaces tbl_Category with it. Meanwhile it
        /// rebuilds the Categories section and returns a list of "id~name*link" strings for names
        /// not on the hidden list, or ["Empty"] when the download or parse fails. The database and
        /// view work is posted to the UI thread, and this thread waits on the event until that work
        /// signals it. It must therefore be called from a worker thread; called on the UI thread,
        /// the wait would block the very work it is waiting for.
        /// </summary>
        public List<string> SaveCategiesLocal(string url)
        {
            List<string> _ListCategary = new List<string>();
            System.Threading.ManualResetEvent categoriesSaved = new System.Threading.ManualResetEvent(false);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                string str = "";
                using (SH101Settings.WebClientWithTimeout client = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        str = client.DownloadString(url);
                        // The server returns a bare array, so it is wrapped in an object to be
                        // read with JSONObject: "[{...}]" becomes {"results":[{...}]}.
                        str = "{\"results\":" + str + "}";
                        // A parse done only as a check: a reply that is not a JSON array throws
                        // here, and the catch turns it into the "Empty" result.
                        new JSONObject(str).GetJSONArray("results");
                    }
                    catch (Exception ex)
                    {
                        str = "";
                        _ListCategary.Add("Empty");
                    }
                }
                this.RunOnUiThread(() =>
                {
                    if (str != "")
                    {
                        JSONObject jsonObject = new JSONObject(str);
                        JSONArray responseArray = jsonObject.GetJSONArray("results");

                        using (SqliteConnection con = new SqliteConnection("Data Source=" + dbPath))
                        {
                            con.Open();
                            using (var cmd = new SqliteCommand(con))
                            {
                                // The old categories are wiped before the transaction opens,
                                // because SQLite cannot run VACUUM inside a transaction.
                                cmd.CommandText = "DELETE FROM tbl_Category; VACUUM;";
                                cmd.ExecuteNonQuery();
                                // The inserts run in one transaction, so they are committed
                                // together after the loop.
                                using (var transaction = con.BeginTransaction())
                                {
                                    TableLayout childCategories = (TableLayout)FindViewById(Resource.Id.childCategories);
                                    childCategories.RemoveAllViews();
                                    for (int i = 0; i < responseArray.Length(); i++)
                                    {
                                        try
                                        {
                                            cmd.CommandText = "INSERT OR IGNORE INTO tbl_Category (CategoryID,CategoryNameLowerCase,CategoryName,CategoryUrl, CategorySlug) select @CategoryID,@CategoryNameLowerCase, @CategoryName, @CategoryUrl, @CategorySlug";
                                            cmd.Parameters.AddWithValue("@CategoryID", responseArray.GetJSONObject(i).GetString("id"));
                                            cmd.Parameters.AddWithValue("@CategoryNameLowerCase", responseArray.GetJSONObject(i).GetString("name").ToLower());
                                            cmd.Parameters.AddWithValue("@CategoryName", responseArray.GetJSONObject(i).GetString("name"));
                                            cmd.Parameters.AddWithValue("@CategoryUrl", responseArray.GetJSONObject(i).GetString("link"));
                                            cmd.Parameters.AddWithValue("@CategorySlug", responseArray.GetJSONObject(i).GetString("slug"));
                                            cmd.ExecuteNonQuery();
                                            // Every row is written to the table, but only names
                                            // missing from the hidden list, compared in lower
                                            // case, are added to the returned list and shown in
                                            // the panel.
                                            string Str1 = responseArray.GetJSONObject(i).GetString("id") + "~" + responseArray.GetJSONObject(i).GetString("name") + "*" + responseArray.GetJSONObject(i).GetString("link");
                                            List<string> hideCategoryItems = new List<string>();
                                            hideCategoryItems = _SH101Settings.GetListHidecategoryItems();
                                            if (!hideCategoryItems.Exists(x => x == responseArray.GetJSONObject(i).GetString("name").ToLower()))
                                            {
                                                _ListCategary.Add(Str1);

                                                TableRow row = new TableRow(this);
                                                row.ContentDescription = "trNavigationListSubChildCategories";
                                                row.SetBackgroundResource(Resource.Drawable.list_child_shape);
                                                row.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                                                RelativeLayout rlChildCategories = new RelativeLayout(this);
                                                rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                                                TextView tvChildItemCategories = new TextView(this);
                                                tvChildItemCategories.Gravity = GravityFlags.Left;
                                                tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                                                tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                                                tvChildItemCategories.TextSize = 17;
                                                tvChildItemCategories.SetTextColor(Color.ParseColor("#a9a9b3"));
                                                // The JSON id becomes the view id, which the click
                                                // handler sends as CategoryId.
                                                tvChildItemCategories.Id = Convert.ToInt32(responseArray.GetJSONObject(i).GetString("id"));
                                                tvChildItemCategories.Text = responseArray.GetJSONObject(i).GetString("name").Replace("&amp;", "&");
                                                tvChildItemCategories.ContentDescription = responseArray.GetJSONObject(i).GetString("link");
                                                rlChildCategories.AddView(tvChildItemCategories);

                                                row.AddView(rlChildCategories);
                                                childCategories.AddView(row);

                                                tvChildItemCategories.Click +=
                                                delegate
                                                {
                                                    if (SchoolUrl != "" && SchoolUrl != "Data not available")
                                                    {
                                                        rlChildCategories.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                                        tvChildItemCategories.SetBackgroundResource(Resource.Color.ListItemBackgroundColor);
                                                        string MyData = tvChildItemCategories.ContentDescription;
                                                        Intent ite = new Intent(this, typeof(ActivityWebView));
                                                        ite.PutExtra("DisplayTextSize", DisplayTextSize);
                                                        ite.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                                        ite.PutExtra("MyData", MyData);
                                                        ite.PutExtra("SchoolUrlData", SchoolUrl);
                                                        string CategoryId = "0";
                                                        if (tvChildItemCategories.Id != 0)
                                                        {
                                                            CategoryId = tvChildItemCategories.Id.ToString();
                                                        }
                                                        ite.PutExtra("CategoryId", CategoryId);
                                                        ite.SetFlags(ActivityFlags.NewTask);
                                                        Application.Context.StartActivity(ite);
                                                    }
                                                };
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // An item missing a field or with an id that is not an
                                            // integer is skipped, and the loop carries on with the
                                            // next one.
                                            continue;
                                        }
                                    }
                                    transaction.Commit();
                                }
                            }
                            con.Close();
                        }
                    }
                    // Both steps run whether or not the download succeeded, so the spinner stops
                    // and the waiting thread is released.
                    refresher.Refreshing = false;
                    categoriesSaved.Set();
                });
            })).Start();
            // Blocks until the UI-thread callback calls Set, so the list is complete when it is
            // returned.
            categoriesSaved.WaitOne();
            return _ListCategary;
        }
        /// <summary>
        /// Returns the visible categories as "id~name*link" strings. The local tbl_Category is used
        /// when it has rows. When the table is empty or the query failed, it falls back to
        /// downloading from the given URL through SaveCategiesLocal, which blocks, so this runs on
        /// a worker thread.
        /// </summary>
        private List<string> GetCategaryData(string url)
        {
            DataSet ds = new DataSet();
            List<string> _ListCategary = new List<string>();
            ds = GetCategories();
            if (ds != null && ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        List<string> hideCategoryItems = new List<string>();
                        hideCategoryItems = _SH101Settings.GetListHidecategoryItems();
                        // Hidden names are compared against the stored lower-case name, lowered
                        // again, so one hidden entry covers every capitalization of a category
                        // name.
                        if (!hideCategoryItems.Exists(x => x == ds.Tables[0].Rows[i]["CategoryNameLowerCase"].ToString().ToLower()))
                        {
                            String Str = ds.Tables[0].Rows[i]["CategoryID"].ToString() + "~" + ds.Tables[0].Rows[i]["CategoryName"].ToString() + "*" + ds.Tables[0].Rows[i]["CategoryUrl"].ToString();
                            _ListCategary.Add(Str);
                        }
                    }
                }
                else
                {
                    _ListCategary = new List<string>();
                    _ListCategary = SaveCategiesLocal(url);
                }
            }
            else
            {
                _ListCategary = new List<string>();
                _ListCategary = SaveCategiesLocal(url);
            }
            return _ListCategary;
        }
        /// <summary>
        /// Returns the favorites saved for one device and one site from tbl_MobUserFavorites. The
        /// result is empty when none match, and null when the query throws. Fill opens and closes
        /// the connection.
        /// </summary>
        public DataSet GetRecord(string DeviceId, string SchoolURL)
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection con = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(con);
                string sql = "SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                ds = null;
            }
            return ds;
        }
        /// <summary>
        /// Returns the profile row for a device from tbl_MobUserProfile, which OnCreate reads for
        /// DisplayTextSize. Returns null when the query throws, for example before the table
        /// exists.
        /// </summary>
        public DataSet GetFontSizeRecord(string DeviceId)
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection con = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(con);
                string sql = "SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                ds = null;
            }
            return ds;
        }

        private void TextSizesHolder()
        {

        }
    }
}
