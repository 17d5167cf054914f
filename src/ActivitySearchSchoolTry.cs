/*
 * The school search screen, opened from MainActivity when the user's school is not the one found
 * or the location can't be had: the user enters a postal code, the schools the web service finds
 * for it (the lookup MainActivity makes) are listed, and choosing one registers it through
 * MainActivity, as its SelectSchool does, and goes on to ActivityNotification. No school is chosen
 * on this screen, so its drawer (the ExpandableListAdapter one) has no favourites or categories.
 */
namespace SOLRANOR
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Preferences;
    using Android.Support.V7.App;
    using Android.Views;
    using Android.Widget;
    using Org.Json;
    using AlertDialog = Android.App.AlertDialog;
    using ConfigChanges = Android.Content.PM.ConfigChanges;

    /// <summary>
    /// Lets the user look up schools by postal code and register one. The search downloads a JSON
    /// array on a worker thread, then rebuilds the table on the UI thread with one tappable row per
    /// school. A tap registers that school through MainActivity.Instance on a second worker thread.
    /// On success it opens the next screen, and the CheckItemClick guard blocks further taps until
    /// the result returns. One progress dialog is shared by the search, the selection and the
    /// drawer adapter. The toolbar's home button shows or hides the drawer by switching ll and
    /// llLoader together.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon",
    NoHistory = false, Theme = "@style/MyTheme",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class ActivitySearchSchoolTry : AppCompatActivity
    {
        /// <summary>
        /// Supplies the lookup URL pieces and the categories suffix used below.
        /// </summary>
        private SH101Settings _SH101Settings = new SH101Settings();
        /// <summary>
        /// Public and static, so every OnCreate overwrites it for all instances; "0" when no id has
        /// been stored.
        /// </summary>
        public static string _DeviceId;
        /// <summary>
        /// Comes from the "MyData" extra and is only handed to the drawer adapter; it stays empty
        /// when the extra is missing.
        /// </summary>
        private string SchoolUrl = "";
        /// <summary>
        /// Path of the SQLite file in the personal folder, passed on to the drawer adapter.
        /// </summary>
        private string dbPath;

        private EditText txtZipCode;
        private TableLayout tbSchoolNames;
        /// <summary>
        /// ll is the drawer panel and llLoader the layer behind it; both are always shown or hidden
        /// together.
        /// </summary>
        private LinearLayout ll, llLoader;
        /// <summary>
        /// Not cancellable, so the screen stays blocked until a worker thread's callback hides it.
        /// </summary>
        private ProgressDialog _progressDialog;
        ExpandableListView expListView;
        /// <summary>
        /// Starts at -1, so the first expand calls CollapseGroup(-1) for a group that does not
        /// exist.
        /// </summary>
        private int previousGroup = -1;
        /// <summary>
        /// Handed empty to the drawer adapter, which receives this list object.
        /// </summary>
        private List<TextView> TextViewsList = new List<TextView>();

        /// <summary>
        /// Re-entry guard for SelectSchool, as in MainActivity.
        /// </summary>
        int CheckItemClick = 0;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_search_school);

            _progressDialog = new ProgressDialog(this) { Indeterminate = true };
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);

            // A missing extra becomes "" rather than null, because SchoolUrl is passed straight to
            // the adapter.
            SchoolUrl = Intent.GetStringExtra("MyData") ?? "";
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            _DeviceId = prefs.GetString("Device_Unique_Id", "0");
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "db_dalleno.db");

            txtZipCode = FindViewById<EditText>(Resource.Id.txtZipCode);
            tbSchoolNames = (TableLayout)FindViewById(Resource.Id.tbSchoolNames);
            FindViewById<Button>(Resource.Id.btnSearch).Click += BtnSearch_Click;

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            ll.Visibility = ViewStates.Gone;
            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            // Tapping the layer outside the panel closes the drawer.
            llLoader.Click += delegate { HideNavigationDrawer(); };

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbarSearch);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            // The menu icon means the drawer is closed; OnOptionsItemSelected swaps it for ic_back
            // while it is open.
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Must run last, because the adapter is built from dbPath, SchoolUrl, _DeviceId and
            // _progressDialog set above.
            BindDrawer();
        }

        #region search
        /// <summary>
        /// Looks up the schools for the postal code on a worker thread and lists them.
        /// </summary>
        private void BtnSearch_Click(object sender, EventArgs e)
        {
            // Trimmed, so input of only spaces counts as empty and gets the alert.
            string zipCode = txtZipCode.Text.Trim();
            if (zipCode == "")
            {
                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Please enter a postal code");
                builder.SetCancelable(false);
                builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) => { });
                builder.Show();
                return;
            }

            _progressDialog.Show();
            new Thread(() =>
            {
                string schools = "";
                try
                {
                    using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
                    {
                        // The URL is location URL + postal code as typed + radius suffix.
                        schools = wc.DownloadString(_SH101Settings.GetSchoolByLocationUrl + zipCode + _SH101Settings.GetSchoolByLocationRadious);
                    }
                }
                catch (Exception ex)
                {
                    // Any download failure leaves "", which BindSchoolNames cannot parse, so the
                    // user gets the toast below.
                    schools = "";
                }

                // Views may only be touched on the UI thread.
                RunOnUiThread(() =>
                {
                    // Hide, not Dismiss, keeps the dialog usable for the next search or selection.
                    _progressDialog.Hide();
                    try
                    {
                        // A response that is not a JSON array throws here and leaves the previous
                        // results on screen.
                        BindSchoolNames(schools);
                    }
                    catch (Exception ex)
                    {
                        Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }
                });
            }).Start();
        }

        /// <summary>
        /// One row a school, its URL in ContentDescription; "School not found" for none.
        /// </summary>
        private void BindSchoolNames(string SchoolListString)
        {
            // Wraps the bare array so JSONObject can parse it. For example,
            // [{"SchoolName":"A","SchoolURL":"u"}] becomes {"results":[...]}.
            JSONArray schoolArray = new JSONObject("{\"results\":" + SchoolListString + "}").GetJSONArray("results");
            // Old rows are removed only after the parse has succeeded.
            tbSchoolNames.RemoveAllViews();

            for (int i = 0; i < schoolArray.Length(); i++)
            {
                TableRow tableRow = new TableRow(this);
                TextView tv1 = new TextView(this);
                tv1.SetPadding(50, 27, 50, 27);
                tv1.TextSize = 18;
                // The school URL rides in ContentDescription and SelectSchool reads it back. If a
                // key is missing, GetString throws with some rows already added.
                tv1.ContentDescription = schoolArray.GetJSONObject(i).GetString("SchoolURL");
                tv1.Text = schoolArray.GetJSONObject(i).GetString("SchoolName");
                tv1.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey_dark));
                tv1.Click += delegate
                {
                    // Each handler captures its own row's tv1.
                    SelectSchool(tv1);
                };
                tableRow.AddView(tv1);
                tbSchoolNames.AddView(tableRow);
            }

            // An empty array gets one row with no click handler, so nothing can be selected.
            if (schoolArray.Length() == 0)
            {
                TableRow tableRow = new TableRow(this);
                TextView tvNotFound = new TextView(this);
                tvNotFound.Gravity = GravityFlags.Center;
                tvNotFound.SetPadding(0, 27, 0, 27);
                tvNotFound.TextSize = 18;
                tvNotFound.Text = "School not found";
                tvNotFound.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey));
                tableRow.AddView(tvNotFound);
                tbSchoolNames.AddView(tableRow);
            }
        }

        /// <summary>
        /// Registers the tapped school through MainActivity, below this screen, and on success
        /// downloads its categories and opens ActivityNotification, as MainActivity's SelectSchool does.
        /// </summary>
        private void SelectSchool(TextView tv1)
        {
            // Set and cleared only on the UI thread, so a second tap while a registration is
            // running is ignored.
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;
                // Bold marks the row being registered; the failure branches set it back to normal.
                tv1.SetTypeface(null, TypefaceStyle.Bold);
                string schoolUrl = tv1.ContentDescription;
                _progressDialog.Show();

                new Thread(() =>
                {
                    // Runs off the UI thread. Below, i > 0 means success, -1 means no connection,
                    // and any other value gives the generic error. MainActivity.Instance must be
                    // set.
                    int i = MainActivity.Instance.InsertMobUserNotification(_DeviceId, schoolUrl, 0, 1);

                    RunOnUiThread(() =>
                    {
                        // Cleared first, so every outcome allows another tap.
                        CheckItemClick = 0;
                        _progressDialog.Hide();
                        if (i > 0)
                        {
                            // The categories address is the school URL followed by
                            // SchoolCategaryUrl.
                            MainActivity.Instance.SaveCategiesLocal(schoolUrl + _SH101Settings.SchoolCategaryUrl);

                            var intent1 = new Intent(this, typeof(ActivityNotification));
                            // The next screen receives the school under the same "MyData" key this
                            // screen was opened with.
                            intent1.PutExtra("MyData", schoolUrl);
                            StartActivity(intent1);
                        }
                        else if (i == -1)
                        {
                            tv1.SetTypeface(null, TypefaceStyle.Normal);
                            var builder = new AlertDialog.Builder(this);
                            builder.SetTitle("Error");
                            builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                            builder.SetCancelable(false);
                            builder.SetNegativeButton("OK", (object x, DialogClickEventArgs e) => { });
                            builder.Show();
                        }
                        else
                        {
                            tv1.SetTypeface(null, TypefaceStyle.Normal);
                            Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                        }
                    });
                }).Start();
            }
        }
        #endregion search

        #region drawer
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    // Opens the drawer when it is hidden and closes it otherwise.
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
                    // Returning true consumes the home press so the base class does not handle it.
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void HideNavigationDrawer()
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            // Restores the closed-drawer icon.
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }

        /// <summary>
        /// The drawer of the ExpandableListAdapter; HOME asks for a school first, as no school is
        /// chosen here.
        /// </summary>
        private void BindDrawer()
        {
            // Group positions follow this order, and GroupExpand treats position 0 as HOME.
            List<string> listDataHeader = new List<string> { "HOME", "SETTINGS", "FAVORITES", "CATEGORIES" };
            Dictionary<string, List<string>> listDataChild = new Dictionary<string, List<string>>();
            // HOME has no children, so expanding it only raises GroupExpand.
            listDataChild.Add("HOME", new List<string>());
            listDataChild.Add("SETTINGS", new List<string> { "Display Text Size", "About", "Share this App", "Edit Notifications", "Support", "Reset Settings" });
            // "Empty" fills the favourites and categories groups, because no school is chosen
            // here.
            listDataChild.Add("FAVORITES", new List<string> { "Empty" });
            listDataChild.Add("CATEGORIES", new List<string> { "Empty" });

            expListView = FindViewById<ExpandableListView>(Resource.Id.lvExp);
            // The font-size record comes from MainActivity.Instance; SchoolUrl may be "".
            expListView.SetAdapter(new ExpandableListAdapter(this, listDataHeader, listDataChild, dbPath, SchoolUrl, _DeviceId, MainActivity.Instance.GetFontSizeRecord(_DeviceId), TextViewsList, _progressDialog));
            // Keeps at most one group expanded by collapsing the one opened before.
            expListView.GroupExpand += (object sender, ExpandableListView.GroupExpandEventArgs e) =>
            {
                if (e.GroupPosition != previousGroup)
                {
                    expListView.CollapseGroup(previousGroup);
                }
                previousGroup = e.GroupPosition;
                if (e.GroupPosition == 0)
                {
                    // HOME cannot show a home page without a school.
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Alert");
                    builder.SetMessage("Select school first");
                    builder.SetCancelable(false);
                    builder.SetPositiveButton("OK", (s, i) =>
                    {
                        // Closes this screen and starts the splash again.
                        Finish();
                        StartActivity(typeof(ActivitySplash));
                    });
                    builder.Show();
                }
            };
        }
        #endregion drawer
    }
}
