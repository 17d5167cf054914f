/*
 * Shows a screen where the user picks which categories to be notified about, next to a side menu
 * built as an expandable list. OnCreate reads the intent extras and the stored device id. On a
 * background thread it then loads the category list from the local SQLite table, or downloads and
 * stores it when that table is empty or unreadable. Back on the UI thread it builds the menu
 * adapter and one checkbox row per category. Categories travel as strings of the form id~name*link
 * and are split apart again wherever they are shown or saved. Checked boxes collect in
 * NotificationCategoryList, and Save asks the server to drop the stored selection, then posts each
 * chosen category and mirrors every accepted one into the local table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Text;
using Android.Widget;
using Mono.Data.Sqlite;
using System.Data;
using System.IO;
using Org.Json;
using System.Threading;
using AlertDialog = Android.App.AlertDialog;

namespace SOLRANOR
{
    /// <summary>
    /// Declaring ScreenSize and Orientation changes means a rotation does not recreate the
    /// activity, so the fields and the rows built in code at run time stay as they are.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon", NoHistory = false, Theme = "@style/MyTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class ActivityNotificationTopics : AppCompatActivity
    {
        ExpandableListAdapter listAdapter;
        ExpandableListView expListView;
        /// <summary>
        /// Menu group titles, in display order; FnGetListData fills this and uses the titles as
        /// keys into listDataChild.
        /// </summary>
        List<string> listDataHeader;
        Dictionary<string, List<string>> listDataChild;
        /// <summary>
        /// ll is the slide-in menu panel and llLoader the overlay behind it; the home button and an
        /// overlay tap show and hide them together.
        /// </summary>
        LinearLayout ll, llLoader, llNavigationPanel;
        ImageView imgClientPortalLogo;
        protected static LinearLayout llLoaderWebView;
        /// <summary>
        /// Only the file name; OnCreate joins it with the app's Personal folder to get dbPath.
        /// </summary>
        private static string db_file = "db_dalleno.db";
        private ProgressDialog _progressDialog;
        Button btnSave;
        /// <summary>
        /// Read from shared preferences under Device_Unique_Id, with "0" when absent; every query
        /// and server call sends it as the IMEI value.
        /// </summary>
        public static string _DeviceId;

        string dbPath;

        /// <summary>
        /// -1 means no menu group has been expanded yet; the expand handler stores the last
        /// expanded group here.
        /// </summary>
        int previousGroup = -1;
        SH101Settings _SH101Settings = new SH101Settings();
        /// <summary>
        /// Both the empty string and "Data not available" are treated as "no school chosen" by
        /// OnCreate and the HOME handler.
        /// </summary>
        string SchoolUrl = "";
        /// <summary>
        /// Kept only as strings and passed through unchanged to ActivityWebView.
        /// </summary>
        string DisplayTextSize = "0", IsAutoRefresh="0";
        /// <summary>
        /// Stays 0 when the intent has no MobUserNotification_ID extra; otherwise it is the parsed
        /// number and keys the saved selection.
        /// </summary>
        int MobUserNotification_ID = 0;
        /// <summary>
        /// One chosen category, held in memory until Save sends it to the server and the local
        /// table.
        /// </summary>
        public class NotificationCategoriesdata
        {
            public int CategoryID { get; set; }
            public string CategoryName { get; set; }
        }
        /// <summary>
        /// Current selection: getTopicsList seeds it with the preselected categories, and each
        /// checkbox click adds to it or removes from it.
        /// </summary>
        List<NotificationCategoriesdata> NotificationCategoryList = new List<NotificationCategoriesdata>();
        TextView lblNotificationListHead;
        /// <summary>
        /// Entries look like "12~Sports*link"; after a failed download the list holds the single
        /// entry "Empty".
        /// </summary>
        List<string> lstCategories;

        /// <summary>
        /// Id and name lookup built by CreateDataSetAllCategaries; checkbox handlers search it by
        /// the checkbox Id.
        /// </summary>
        DataTable dt = new DataTable();
        List<TextView> TextViewsList = new List<TextView>();
        /// <summary>
        /// Static so other code can reach it. It is used only as a busy spinner, because OnCreate
        /// turns off its pull gesture.
        /// </summary>
        public static SwipeRefreshLayout refresher;
        /// <summary>
        /// Set to 1 after a local insert succeeds and back to 0 when a save starts or any insert
        /// fails; DeleteAllNotificationCategories reads it to decide whether to show the success
        /// dialog.
        /// </summary>
        int SaveCategoryStatus = 0;
        /// <summary>
        /// 1 while a save thread is running, so repeated taps on Save are ignored until the thread
        /// resets it.
        /// </summary>
        int CheckItemClick = 0;
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityCategories);
            refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefresh);
            _progressDialog = new ProgressDialog(this);
            _progressDialog.Indeterminate = true;
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);
            lblNotificationListHead = FindViewById<TextView>(Resource.Id.lblNotificationListHead);
            lblNotificationListHead.Visibility = ViewStates.Gone;
            TextSizesHolder();
            // Missing extras fall back to "0" for the display options and to the "Data not
            // available" sentinel for the school address.
            DisplayTextSize = Intent.GetStringExtra("DisplayTextSize") ?? "0";
            IsAutoRefresh = Intent.GetStringExtra("IsAutoRefresh") ?? "0";
            SchoolUrl = Intent.GetStringExtra("MyData") ?? "Data not available";


            imgClientPortalLogo = FindViewById<ImageView>(Resource.Id.imgClientPortalLogo);

            Android.Content.Context appContext = Android.App.Application.Context;
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(appContext);
            _DeviceId = pref.GetString("Device_Unique_Id", "0");

            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), ActivityNotificationTopics.db_file);
            // The same sentinel marks a missing notification id. Any other text goes to
            // Convert.ToInt32, which throws a FormatException if the text is not numeric.
            string id = Intent.GetStringExtra("MobUserNotification_ID") ?? "Data not available";
            if(id == "Data not available")
            {
                MobUserNotification_ID = 0;
            }
            else
            {
                MobUserNotification_ID = Convert.ToInt32(id);
            }

            llLoaderWebView = FindViewById<LinearLayout>(Resource.Id.llLoaderWebView);

            btnSave = FindViewById<Button>(Resource.Id.btnSave);
            // Save stays hidden until getTopicsList finds at least one category to show.
            btnSave.Visibility = ViewStates.Gone;
            btnSave.Click += BtnSave_Click;

            llNavigationPanel = FindViewById<LinearLayout>(Resource.Id.llnavigationpanel);
            llNavigationPanel.Click += LlNavigationPanel_Click;

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            // The menu panel starts closed; the home button opens it.
            ll.Visibility = ViewStates.Gone;

            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            llLoader.Click += LlLoader_Click;


            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolBarmain);

            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Disabling the layout stops the pull gesture, while setting Refreshing still shows
            // the spinner.
            refresher.Enabled = false;
            refresher.SetColorScheme(Resource.Color.swipred, Resource.Color.swipeblue, Resource.Color.swipeyellow, Resource.Color.swipegreen);


            toolbar.InflateMenu(Resource.Menu.MyFavoriteMenu);


            // A logo saved in the app folder is used when present; otherwise the bundled drawable
            // is shown.
            string localPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "client_logo.png");
            bool exists = File.Exists(localPath);
            if (exists)
            {
                Bitmap bitmap = BitmapFactory.DecodeFile(localPath);
                imgClientPortalLogo.SetImageBitmap(bitmap);
            }
            else
            {
                imgClientPortalLogo.SetImageResource(Resource.Drawable.logo);
            }

            lstCategories = new List<string>();

            // Loading runs on a worker thread because GetCategaryData may download and then block
            // while the UI thread writes to the database. All view work is posted back with
            // RunOnUiThread.
            refresher.Refreshing = true;
            new System.Threading.Thread(new ThreadStart(delegate
            {
                // If no school is set, nothing is loaded and lstCategories stays empty, so the
                // menu's CATEGORIES group and the checkbox table are both empty.
                if (SchoolUrl != "")
                {
                    if (SchoolUrl != "Data not available")
                    {
                        // The field is assigned before CreateDataSetAllCategaries runs, because
                        // that method reads lstCategories directly rather than taking it as a
                        // parameter.
                        lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                        if (lstCategories.Count > 0)
                        {
                            CreateDataSetAllCategaries();
                        }
                    }
                }

                RunOnUiThread(() =>
                {
                    // The list view is looked up only here, so the home button does nothing until
                    // this callback has run.
                    expListView = FindViewById<ExpandableListView>(Resource.Id.lvExp);
                    FnGetListData(lstCategories);
                    DataSet fontSizeRecord = new DataSet();
                    fontSizeRecord = GetFontSizeRecord(_DeviceId);
                    // The adapter receives the database path, school, device id, font record,
                    // label list and progress dialog along with the menu data.
                    listAdapter = new ExpandableListAdapter(this, listDataHeader, listDataChild, dbPath, SchoolUrl, _DeviceId, fontSizeRecord, TextViewsList, _progressDialog);
                    expListView.SetAdapter(listAdapter);
                    FnClickEvents();
                    // Preselect to show as toggle Checkbx
                    getTopicsList(lstCategories);
                    refresher.Refreshing = false;
                });
            })).Start();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {

            // The status is reset before each save so a result left from an earlier attempt cannot
            // trigger the success dialog.
            SaveCategoryStatus = 0;
            SaveCategory();
        }


        private void LlLoader_Click(object sender, EventArgs e)
        {
            // A tap on the overlay closes the menu exactly as HideNavigationDrawer does.
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }

        // add menu file
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The action_search menu is inflated into the options menu, while OnCreate inflates
            // MyFavoriteMenu into the toolbar itself.
            MenuInflater.Inflate(Resource.Menu.action_search, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case (Android.Resource.Id.Home):
                    // Until the loading callback has assigned expListView, the home button is
                    // consumed without any effect.
                    if (expListView != null)
                    {
                        // The home button toggles the panel and swaps the icon, showing back while
                        // the panel is open and the menu icon while it is closed.
                        if (ll.Visibility == ViewStates.Gone)
                        {
                            llLoader.Visibility = ViewStates.Visible;
                            ll.Visibility = ViewStates.Visible;
                            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_back);


                        }
                        else
                        {
                            llLoader.Visibility = ViewStates.Gone;
                            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
                            ll.Visibility = ViewStates.Gone;
                        }
                    }
                    return (true);
            }
            return base.OnOptionsItemSelected(item);
        }
        public void HideNavigationDrawer()
        {
            // Same result as tapping the overlay: both layouts hidden and the menu icon restored.
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }




        private void LlNavigationPanel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Makes the menu behave like an accordion, where expanding a group collapses the one
        /// expanded before it. Group 0 (HOME) acts as a navigation link instead.
        /// </summary>
        private void FnClickEvents()
        {
            expListView.GroupExpand += (object sender, ExpandableListView.GroupExpandEventArgs e) =>
            {
                // Position 0 is HOME, because FnGetListData adds the headers in a fixed order;
                // HOME has no children, so expanding it only navigates.
                if (e.GroupPosition == 0)
                {
                    // Only the CollapseGroup call is governed by this if. The assignment on the
                    // next line runs on every expansion, whatever its indentation suggests.
                    if (e.GroupPosition != this.previousGroup)
                        this.expListView.CollapseGroup(this.previousGroup);
                        this.previousGroup = e.GroupPosition;

                    if (SchoolUrl != "" && SchoolUrl != "Data not available")
                    {
                        // A valid school opens the web view on category "0". The same address is
                        // passed as both SchoolUrlData and MyData.
                        string MyData = SchoolUrl;
                        Intent nextScreen = new Intent(this, typeof(ActivityWebView));
                        nextScreen.PutExtra("DisplayTextSize", DisplayTextSize);
                        nextScreen.PutExtra("IsAutoRefresh", IsAutoRefresh);
                        nextScreen.PutExtra("SchoolUrlData", MyData);
                        nextScreen.PutExtra("MyData", MyData);
                        string CategoryId = "0";
                        nextScreen.PutExtra("CategoryId", CategoryId);
                        StartActivity(nextScreen);

                    }
                    else
                    {
                        // With no school set, the only button finishes this activity and returns
                        // to ActivitySplash.
                        AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                        dialog.SetTitle("Alert");
                        dialog.SetMessage("Select school first");
                        dialog.SetCancelable(false);
                        dialog.SetPositiveButton("OK", delegate {this.Finish(); StartActivity(typeof(ActivitySplash));});
                        dialog.Show();

                    }
                    // The slide transition is requested after either branch, whether or not a new
                    // activity was started.
                    this.OverridePendingTransition(Resource.Animation.abc_slide_in_top, Resource.Animation.abc_slide_out_top);
                }
                else
                {
                    // Other groups only collapse the previously expanded group and remember the
                    // new one.
                    if (e.GroupPosition != this.previousGroup)
                        this.expListView.CollapseGroup(this.previousGroup);
                        this.previousGroup = e.GroupPosition;
                }
            };

            // Collapsing needs no handling; previousGroup keeps its value.
            expListView.GroupCollapse += (object sender, ExpandableListView.GroupCollapseEventArgs e) =>
            {
            };
        }

        private void FnGetListData(List<string> lstCategories)
        {
            listDataHeader = new List<string>();
            listDataChild = new Dictionary<string, List<string>>();
            // The titles double as dictionary keys, so they must stay unique or the Add calls
            // below would throw.
            listDataHeader.Add("HOME");
            listDataHeader.Add("SETTINGS");
            listDataHeader.Add("FAVORITES");
            listDataHeader.Add("CATEGORIES");

            //// Adding child data
            List<string> HomeList = new List<string>();

            List<string> SettingList = new List<string>();
            SettingList.Add("Display Text Size");
            SettingList.Add("About");
            // The settings entries are fixed text, shown in this order.
            SettingList.Add("Share this App");
            SettingList.Add("Edit Notifications");
            SettingList.Add("Support");
            SettingList.Add("Reset Settings");

            List<string> FavoriteList = new List<string>();

            // Favorites for this device and school become "name*url" strings. Zero rows give the
            // single entry "Empty", and a null result from GetRecord (an error) gives six numbered
            // placeholder titles.
            try
            {
                DataSet ds = new DataSet();
                ds = GetRecord(_DeviceId,SchoolUrl);
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            FavoriteList.Add(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString() + "*" + ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString());
                        }
                    }
                    else
                    {
                        FavoriteList.Add("Empty");
                    }
                }
                else
                {
                    FavoriteList.Add("1. Title Name 1");
                    FavoriteList.Add("2. Title Name 2");
                    FavoriteList.Add("3. Title Name 3");
                    FavoriteList.Add("4. Title Name 4");
                    FavoriteList.Add("5. Title Name 5");
                    FavoriteList.Add("6. Title Name 6");



                }
            }
            catch (Exception e)
            {
                // The error is passed on to the caller, which here is the UI callback in OnCreate.
                throw e;
            }






            listDataChild.Add(listDataHeader[0], HomeList); // Header, Child data
            listDataChild.Add(listDataHeader[1], SettingList);
            listDataChild.Add(listDataHeader[2], FavoriteList);
            // The CATEGORIES group uses the same list instance that getTopicsList turns into
            // checkbox rows.
            listDataChild.Add(listDataHeader[3], lstCategories);

        }

        /// <summary>
        /// base is not called, so this activity is not finished. Back instead starts
        /// ActivityNotification for the same school, with a bottom slide transition.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent nextScreen = new Intent(this, typeof(ActivityNotification));
            nextScreen.PutExtra("MyData", SchoolUrl);
            StartActivity(nextScreen);
            this.OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_bottom);
        }
        /// <summary>
        /// Returns every cached category row. The connection is not opened here; DataAdapter.Fill
        /// opens and closes a closed connection by itself. Any error returns null, which
        /// GetCategaryData treats as an empty cache.
        /// </summary>
        public DataSet GetCategories()
        {
            DataSet ds = new DataSet();
            try {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);
                string sql = "SELECT * FROM tbl_Category";

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }

            }
            catch(Exception e)
            {
                ds = null;
            }
            return ds;
        }
        /// <summary>
        /// Downloads categories on yet another thread, writes them on the UI thread, and makes the
        /// caller wait on a ManualResetEvent until that UI work calls Set. It must not be called on
        /// the UI thread, because WaitOne would then block the very thread that has to release it.
        /// </summary>
        public List<string> SaveCategiesLocal(string url)

        {
            List<string> _ListCategary = new List<string>();
            ManualResetEvent categoriesSaved = new ManualResetEvent(false);
            new System.Threading.Thread(new ThreadStart(delegate
            {
                string str = "";
                using (var client = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        // A one-second pause comes before the request.
                        System.Threading.Thread.Sleep(1000);
                        str = client.DownloadString(url);

                        // The response is expected to be a bare JSON array, so it is wrapped as
                        // the value of "results" to make it parseable as an object. The parse on
                        // the next line only checks the text: bad JSON throws and lands in the
                        // catch.
                        str = "{\"results\":" + str + "}";
                        new JSONObject(str).GetJSONArray("results");
                    }
                    catch (Exception e)
                    {
                        // On any download or parse failure the result is the single entry "Empty",
                        // which getTopicsList checks for; no database change is made.
                        str = "";
                        _ListCategary.Add("Empty");
                    }
                }
                RunOnUiThread(() =>
                {
                    // The table is rewritten only when the download succeeded.
                    if (str != "")
                    {
                        JSONObject o = new JSONObject(str);
                        JSONArray responseArray = o.GetJSONArray("results");

                        using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath))
                        {
                            conn.Open();

                            using (SqliteCommand cmd = new SqliteCommand(conn))
                            {
                                // The cache is emptied before inserting, so each download replaces
                                // the table entirely. VACUUM runs here, outside the transaction,
                                // because SQLite cannot vacuum inside one.
                                cmd.CommandText = "DELETE FROM tbl_Category; VACUUM;";

                                cmd.ExecuteNonQuery();
                                // All inserts share one transaction and are committed together
                                // after the loop.
                                using (SqliteTransaction transaction = conn.BeginTransaction())
                                {

                                    for (var i = 0; i < responseArray.Length(); i++)
                                    {
                                        try
                                        {
                                            // INSERT OR IGNORE drops a row that conflicts with a
                                            // uniqueness constraint on the table instead of
                                            // failing.
                                            cmd.CommandText = "INSERT OR IGNORE INTO tbl_Category (CategoryID,CategoryNameLowerCase,CategoryName,CategoryUrl, CategorySlug) select @CategoryID,@CategoryNameLowerCase, @CategoryName, @CategoryUrl, @CategorySlug";
                                            cmd.Parameters.AddWithValue("@CategoryID", responseArray.GetJSONObject(i).GetString("id"));
                                            cmd.Parameters.AddWithValue("@CategoryNameLowerCase", responseArray.GetJSONObject(i).GetString("name").ToLower());
                                            cmd.Parameters.AddWithValue("@CategoryName", responseArray.GetJSONObject(i).GetString("name"));
                                            cmd.Parameters.AddWithValue("@CategoryUrl", responseArray.GetJSONObject(i).GetString("link"));
                                            cmd.Parameters.AddWithValue("@CategorySlug", responseArray.GetJSONObject(i).GetString("slug"));
                                            cmd.ExecuteNonQuery();

                                            // Built in the shared entry format; for example id 12,
                                            // name Sports and link L give "12~Sports*L".
                                            string categoryEntry = responseArray.GetJSONObject(i).GetString("id") + "~" + responseArray.GetJSONObject(i).GetString("name") + "*" + responseArray.GetJSONObject(i).GetString("link");

                                            List<string> lstHidecategory = new List<string>();
                                            lstHidecategory = _SH101Settings.GetListHidecategoryItems();

                                            // Hidden categories are still cached but are left out
                                            // of the returned list. Names are compared in lower
                                            // case.
                                            if (lstHidecategory.Exists(x => x == responseArray.GetJSONObject(i).GetString("name").ToLower()))
                                            {
                                            }
                                            else
                                            {
                                                _ListCategary.Add(categoryEntry);
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            // An item missing any of the id, name, link or slug
                                            // fields throws and is skipped, while the remaining
                                            // items are still processed.
                                            continue;
                                        }



                                    }


                                    transaction.Commit();
                                }
                            }

                            conn.Close();
                        }
                    }
                    // Set runs after both success and failure, so the waiting thread is always
                    // released.
                    refresher.Refreshing = false;
                    categoriesSaved.Set();
                });
            })).Start();
            categoriesSaved.WaitOne();

            return _ListCategary;
        }

        /// <summary>
        /// Cache first: when tbl_Category has rows, the entries are built from them and url is
        /// ignored. A null result, no table or zero rows all fall through to SaveCategiesLocal,
        /// which downloads from url.
        /// </summary>
        List<string> GetCategaryData(string url)
        {
            List<string> lstCategories = new List<string>();
            DataSet ds = new DataSet();
            ds = GetCategories();
            
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // get categories from db and show in list
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            List<string> lstHidecategory = new List<string>();
                             // The hidden list is fetched again for every row and compared against
                             // the stored lower-case name.
                             lstHidecategory = _SH101Settings.GetListHidecategoryItems(); 

                            if(lstHidecategory.Exists(x=> x == ds.Tables[0].Rows[i]["CategoryNameLowerCase"].ToString().ToLower()))
                            {
                            }
                            else
                            { 
                            // Same entry format as in SaveCategiesLocal: "id~name*link".
                            lstCategories.Add(ds.Tables[0].Rows[i]["CategoryID"].ToString() + "~" + ds.Tables[0].Rows[i]["CategoryName"].ToString() + "*" + ds.Tables[0].Rows[i]["CategoryUrl"].ToString());
                            }
                        }
                    }
                    else
                    {
                        lstCategories = new List<string>();
                        // Save categories
                        lstCategories = SaveCategiesLocal(url); 

                    }

                }
                else
                {
                    // Save categories
                    lstCategories = new List<string>();
                    lstCategories = SaveCategiesLocal(url);
                }

            }
            else
            {
                // Save categories               
                lstCategories = new List<string>();
                lstCategories = SaveCategiesLocal(url);
            }

            return lstCategories;
        }
        public void getTopicsList(List<string> _lstCategories)
        {
            // Construct Table.
            TableLayout tlTopics = (TableLayout)this.FindViewById(Resource.Id.displayLinear);
            // The "Empty" sentinel from a failed download leaves the table empty and Save hidden.
            if (_lstCategories.Contains("Empty"))
            {
                return;
            }

            // Preselect categories
            List<string> PreselectedCategories = new List<string>();
            DataSet dsPreSelected = new DataSet();
            // Categories saved earlier for this device and school are found through their
            // MobUserNotification_ID and come back pre-checked.
            dsPreSelected = GetPreviousSelectedCategories(_DeviceId, SchoolUrl);
            if (dsPreSelected!=null)
            {
                if(dsPreSelected.Tables.Count > 0)
                {
                    if (dsPreSelected.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < dsPreSelected.Tables[0].Rows.Count; i++)
                        {
                            PreselectedCategories.Add(dsPreSelected.Tables[0].Rows[i]["CategoryID"].ToString());
                        }
                    }
                    else
                    {
                        // With a result but no rows, the list gets "*". No numeric id equals it,
                        // so no box starts checked. A null result leaves the list empty with the
                        // same effect.
                        PreselectedCategories.Add("*");
                    }
                }
            }

            if (_lstCategories.Count > 0)
            {
                // The heading and the Save button appear only when there is at least one category.
                lblNotificationListHead.Visibility = ViewStates.Visible;
                btnSave.Visibility = ViewStates.Visible;
            }
            for (int i = 0; i < _lstCategories.Count; i++)
            {
                // Create Table row.
                TableRow tr = new TableRow(this);

                TextView tv = new TextView(this);
                // Each label is also added to the list that the menu adapter received.
                TextViewsList.Add(tv);
                tv.Gravity = GravityFlags.Left;
                // bottom padding added for increasing margin in hd screens
                tv.SetPadding(55, 17, 10, 17);

                // A plain float TextSize is read as scaled pixels (sp).
                tv.TextSize = 20;

                string strCategory = _lstCategories[i];
                // For example, "12~Arts &amp; Music*L" gives id "12" and the label "Arts & Music".
                // This relies on the id containing no '~' and the name no '*'.
                string[] arr = strCategory.Split('~');
                string[] arr2 = arr[1].Split('*');
                strCategory = arr2[0].Replace("&amp;", "&");

                tv.Text = strCategory;
                tv.SetTextColor(Android.Graphics.Color.Black);
                tr.AddView(tv);
                TableRow.LayoutParams txtViewLayoutParams = (TableRow.LayoutParams)tv.LayoutParameters;
                // The layout params exist only after AddView, which is why the margin is set after
                // the view is added to the row.
                txtViewLayoutParams.TopMargin = -7;

                CheckBox chkCategory = (CheckBox)this.LayoutInflater.Inflate(Resource.Layout.MyCheckbox, null);
                // A preselected category starts checked and also goes straight into
                // NotificationCategoryList, with its name still HTML-escaped, so saving without
                // touching it keeps it.
                if (PreselectedCategories.Contains(arr[0]))
                {
                    chkCategory.Checked = true;

                    NotificationCategoriesdata m = new NotificationCategoriesdata();
                    m.CategoryID = Convert.ToInt32(arr[0]);
                    m.CategoryName = arr2[0];
                    NotificationCategoryList.Add(m);
                }

                // set padding instead of margin
                chkCategory.Gravity = GravityFlags.Right;
                chkCategory.SetPadding(10, 0, 25, 0);
                chkCategory.Text = "";
                // The category id becomes the view Id, so the id must be numeric. The click
                // handler matches this Id against dt rows.
                chkCategory.Id = Convert.ToInt32(arr[0]);

                // By the time Click fires, Checked already holds the new state. Checking adds one
                // selection entry for each matching dt row; unchecking removes the first selection
                // entry with that id.
                chkCategory.Click += delegate {

                    if(chkCategory.Checked == true)
                    {
                        for (int k = 0; k < dt.Rows.Count; k++)
                        {
                            if (chkCategory.Id == Convert.ToInt32(dt.Rows[k]["CategoryId"].ToString()))
                            {

                                NotificationCategoriesdata m = new NotificationCategoriesdata();
                                m.CategoryID = Convert.ToInt32(dt.Rows[k]["CategoryId"].ToString());
                                // The column name must match the one created in
                                // CreateDataSetAllCategaries exactly, spelling included.
                                m.CategoryName = dt.Rows[k]["CategortName"].ToString();
                                NotificationCategoryList.Add(m);
                            }
                        }
                    }
                    
                
                else
                    {
                                                for (int _i = 0; _i < dt.Rows.Count; _i++)
                        {
                            if (chkCategory.Id == Convert.ToInt32(dt.Rows[_i]["CategoryId"].ToString()))
                            {
                                // FindIndex finds the selection entry with this id so that it can
                                // be removed.
                                int index = NotificationCategoryList.FindIndex(x => x.CategoryID == Convert.ToInt32(dt.Rows[_i]["CategoryId"].ToString()));
                                NotificationCategoryList.RemoveAt(index);
                            }
                        }
                    }
                };


                tr.AddView(chkCategory);
                TableRow.LayoutParams chkCategoryLayoutParams = (TableRow.LayoutParams)chkCategory.LayoutParameters;
                chkCategoryLayoutParams.TopMargin = 2;

                tlTopics.AddView(tr);
                // Loop case switch

                if (i == 0)
                {
                    // Background by position: the first row gets the top border, the last the
                    // bottom border, and the rest the middle one. With three rows this gives t, m,
                    // b; a single row is both first and last and gets only the top border.
                    tr.SetBackgroundResource(Resource.Drawable.border_cat_t);
                }
                else if (i == _lstCategories.Count - 1)
                {
                    tr.SetBackgroundResource(Resource.Drawable.border_cat_b);
                }
                else
                {
                    tr.SetBackgroundResource(Resource.Drawable.border_cat_m);
                }
            }
        }


        /// <summary>
        /// Favorites for one device and school. Any error returns null, which FnGetListData shows
        /// as placeholder titles.
        /// </summary>
        public DataSet GetRecord(string DeviceId, string SchoolURL)
        {

            DataSet ds = new DataSet();
            try {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);

                string sql = "SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL";

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);

                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }


            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Reads the profile row for this device; OnCreate passes the result to the menu adapter as
        /// the font settings.
        /// </summary>
        public DataSet GetFontSizeRecord(string DeviceId)
        {
            DataSet ds = new DataSet();
            try {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);

                string sql = "SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }

            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }
        /// <summary>
        /// Posts one category to the server and, only when the reply is neither empty nor "0",
        /// stores it locally. It returns the number of local rows inserted, which is 0 after a
        /// server refusal, a network or database error, or an existing identical row. The caller
        /// treats 0 as failure.
        /// </summary>
        public int InsertMobUserNotificationCategories(int MobUserNotification_ID, int CategoryID, string CategoryName, string DeviceId, string SchoolURL)
        {
            int rowsAffected = 0;

            string _JSONString = "";

            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {

                    // The category name and school address are escaped; the device id and AppId
                    // are appended to the query string as they are.
                    string strQuery = _SH101Settings.InsertUserNotificationCategoryUrl + "?MobUserNotification_ID=" + MobUserNotification_ID.ToString() + "&CategoryID=" + CategoryID.ToString() + "&CategoryName=" + System.Uri.EscapeDataString(CategoryName) + "&IMEI=" + DeviceId + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolURL) + "&AppID=" + _SH101Settings.AppId;

                    // The data goes in the query string, so the POST body is empty; any exception
                    // from the call counts as an empty reply.
                    _JSONString = client.UploadString(strQuery, "POST", "");

                    if (_JSONString == "" || _JSONString == "0")
                    {
                    }

                }
                catch (Exception e)
                {
                    // Error
                    _JSONString = "";
                }
            }
            if (_JSONString != "" && _JSONString != "0")
            {
                SqliteCommand cmd = null;
                SqliteConnection conn = null;
                try
                {
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // The NOT EXISTS check skips a pair that is already stored, which then reports
                    // 0 rows affected.
                    string query = "INSERT OR IGNORE INTO tbl_MobUserNotificationCategory (MobUserNotification_ID,CategoryID,CategoryName) select @MobUserNotification_ID, @CategoryID, @CategoryName WHERE NOT EXISTS (SELECT * FROM tbl_MobUserNotificationCategory WHERE MobUserNotification_ID = @MobUserNotification_ID and CategoryID = @CategoryID)";
                    cmd = new SqliteCommand(conn);
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@MobUserNotification_ID", MobUserNotification_ID);
                    cmd.Parameters.AddWithValue("@CategoryID", CategoryID);
                    cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                    rowsAffected = cmd.ExecuteNonQuery();
                    conn.Close();
                    // Only a completed local insert marks the save as successful.
                    SaveCategoryStatus = 1;
                }
                catch (Exception e)
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }

                    // A database error clears the status, and the method returns 0 because the
                    // failed insert never assigned rowsAffected.
                    SaveCategoryStatus = 0;


                }
            }
            return rowsAffected;
        }

        /// <summary>
        /// Fills the dt lookup from the lstCategories field. For example, "7~News*L" becomes the
        /// row CategoryId "7", CategortName "News". The "Empty" entry has no '~', so arr[1] throws
        /// and the catch leaves dt with its columns but no rows.
        /// </summary>
        public void CreateDataSetAllCategaries()
        {
            try
            {

                // Declare DataColumn and DataRow variables.
                DataColumn column;

                // Create first column.
                column = new DataColumn("CategoryId");
                // Both columns are untyped, so values are stored as they come and read back with
                // ToString.
                dt.Columns.Add(column);

                column = new DataColumn("CategortName");

                dt.Columns.Add(column);
                for (int i = 0; i < lstCategories.Count; i++)
                {
                    DataRow dr = dt.NewRow();
                    string[] arr = lstCategories[i].Split('~');
                    dr["CategoryId"] = arr[0];
                    string[] arr2 = arr[1].Split('*');
                    dr["CategortName"] = arr2[0];

                    dt.Rows.Add(dr);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Asks the server to delete the saved selection and, if the reply is neither empty nor
        /// "0", deletes the local rows for the same id. It returns -1 on a network or database
        /// error, 0 when the server replied empty or "0", and otherwise the number of local rows
        /// deleted.
        /// </summary>
        private int DeleteAllNotificationCategoriesDel(int MobUserNotification_ID, string IMEI, string SchoolURL)
        {
            int rowsAffected = 0;

            string _JSONString = "";

            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    // The id parameter here is named _MobUserNotification_ID, unlike the insert
                    // call. The device id is appended as it is.
                    string strQuery = _SH101Settings.DeleteUserNotificationCategoryUrl + "?_MobUserNotification_ID=" + MobUserNotification_ID.ToString() + "&IMEI=" + IMEI + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolURL) + "&AppID=" + _SH101Settings.AppId;

                    _JSONString = client.UploadString(strQuery, "POST", "");

                    if (_JSONString == "" || _JSONString == "0")
                    {
                    }

                }
                catch (Exception e)
                {
                    // Error
                    _JSONString = "";
                    // -1 is the only value that stops the caller from going on to the inserts.
                    rowsAffected = -1;
                }
            }
            if (_JSONString != "" && _JSONString != "0")
            {
                SqliteConnection conn = null;
                try
                {
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    string query = "DELETE FROM tbl_MobUserNotificationCategory WHERE MobUserNotification_ID = @MobUserNotification_ID";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = query;
                    cmd.Parameters.AddWithValue("@MobUserNotification_ID", MobUserNotification_ID);
                    rowsAffected = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception e)
                {
                    rowsAffected = -1;

                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }




            }
            return rowsAffected;
        }

        /// <summary>
        /// Runs on the save worker thread and replaces the whole saved selection: delete first,
        /// then one insert per selected category. A delete result of 0 still lets the inserts run;
        /// only -1 stops them.
        /// </summary>
        public void DeleteAllNotificationCategories(int MobUserNotification_ID, string IMEI, string SchoolURL)
        {
            SaveCategoryStatus = 0;
            int i = 0;

            i = DeleteAllNotificationCategoriesDel(MobUserNotification_ID, IMEI, SchoolURL);

            try
            {
                if (i != -1)
                {
                    // The first insert that returns 0 clears the status and stops the loop, so
                    // later categories are not sent. Categories posted before that point remain
                    // saved.
                    for (int j = 0, count = 0; count < NotificationCategoryList.Count; count++)
                    {
                        j = InsertMobUserNotificationCategories(MobUserNotification_ID, NotificationCategoryList[count].CategoryID, NotificationCategoryList[count].CategoryName, _DeviceId, SchoolUrl);
                        if (j == 0)
                        {
                            SaveCategoryStatus = 0;
                            break;
                        }
                    }

                    // A dialog appears only when every insert succeeded; a failed save shows
                    // nothing here.
                    if (SaveCategoryStatus > 0)
                    {
                        AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                        dialog.SetTitle("Categories saved successfully");
                        dialog.SetCancelable(false);
                        dialog.SetPositiveButton("OK", delegate {

                            try
                            {
                                // On OK, the web view opens on category "0", the same way the HOME
                                // menu entry does.
                                string MyData = SchoolUrl;
                                Intent nextScreen = new Intent(this, typeof(ActivityWebView));
                                nextScreen.PutExtra("DisplayTextSize", DisplayTextSize);
                                nextScreen.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                nextScreen.PutExtra("SchoolUrlData", SchoolUrl);
                                nextScreen.PutExtra("MyData", MyData);
                                string CategoryId = "0";
                                nextScreen.PutExtra("CategoryId", CategoryId);
                                StartActivity(nextScreen);
                                            
                            }
                            catch (Exception e)
                            {
                                // The no-connection dialog appears only when the message matches
                                // this exact text; any other error shows a short toast.
                                if(e.Message == "Error: ConnectFailure (Network is unreachable)")
                                {
                                    AlertDialog.Builder dialogNoInternet= new AlertDialog.Builder(this);
                                    dialogNoInternet.SetTitle("Error");
                                    dialogNoInternet.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                    dialogNoInternet.SetCancelable(false);
                                    dialogNoInternet.SetNegativeButton("OK", delegate { });
                                    dialogNoInternet.Show();
                                    
                                }
                                else 
                                { 
                                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                }
                            }
                        });

                        // The builder is made on the worker thread, but showing it is posted to
                        // the UI thread.
                        RunOnUiThread(() => dialog.Show());


                    }
                }
            }
            catch (Exception e)
            {
                // Errors raised by the loop end here. Each UI call is posted to the UI thread
                // because this method runs on the worker thread.
                if (e.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                    dialog.SetTitle("Error");
                    dialog.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    dialog.SetCancelable(false);
                    dialog.SetNegativeButton("OK", delegate { });
                    RunOnUiThread(() => dialog.Show());

                }
                else
                {
                    RunOnUiThread(() => Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show());
                    
                }
            }
        }
    

        /// <summary>
        /// The subquery picks the MobUserNotification_ID stored for this device and school. The
        /// outer query returns the category rows saved under that id, and any error gives null.
        /// </summary>
        public DataSet GetPreviousSelectedCategories(string DeviceId, string SchoolURL)
        {

            DataSet ds = new DataSet();
            try {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);

                string sql = "SELECT * FROM tbl_MobUserNotificationCategory Where MobUserNotification_ID = (Select MobUserNotification_ID From tbl_MobUserNotification Where IMEI = @IMEI AND SchoolURL = @SchoolURL) ";

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);

                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }


            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }
        /// <summary>
        /// Empty; OnCreate calls it before reading the intent extras.
        /// </summary>
        private void TextSizesHolder()
        {
        }

        /// <summary>
        /// At least one category must be selected, or an alert asks for one. When CheckItemClick is
        /// 1, the tap is ignored.
        /// </summary>
        private void SaveCategory()
        {
            if (NotificationCategoryList.Count > 0)
            {
                if (CheckItemClick == 0)
                {

                    CheckItemClick = 1;
                    refresher.Refreshing = true;

                    new System.Threading.Thread(new ThreadStart(delegate
                    {
                    // After a 100 ms pause, the button takes its pressed background.
                    System.Threading.Thread.Sleep(100);
                        RunOnUiThread(() =>
                        {
                            btnSave.SetBackgroundResource(Resource.Drawable.button_click);
                        });
                        try
                        {
                            // Any exception is swallowed so that the cleanup posted below always
                            // runs.
                            DeleteAllNotificationCategories(MobUserNotification_ID, _DeviceId, SchoolUrl);
                        }
                        catch (Exception e)
                        {

                        }

                        RunOnUiThread(() =>
                        {
                            this.OverridePendingTransition(Resource.Animation.abc_slide_in_top, Resource.Animation.abc_slide_out_top);


                            // Clearing the guard and the spinner here lets Save be tapped again
                            // once the worker has finished.
                            CheckItemClick = 0;
                            refresher.Refreshing = false;
                        });
                    })).Start();
                }
            }
            else
            {
                CheckItemClick = 0;
                AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                dialog.SetTitle("Alert");
                dialog.SetMessage("Please select Category");
                dialog.SetCancelable(false);
                dialog.SetPositiveButton("Ok", delegate { });
                dialog.Show();
            }
        }

    }
}
