/*
 * Drives the app's home screen: it locates the device, reverse-geocodes the position to a postal
 * code, fetches nearby schools for that code, lets the user register one with the web service, and
 * builds the side menu of settings, favourites and news categories. Work that touches the network
 * runs on plain threads and returns to the UI thread through RunOnUiThread, while local state
 * lives in one SQLite file in the personal folder. The web-service calls share one result
 * convention: 1 or a positive row count for success, -1 when the request failed to connect, timed
 * out or could not resolve the host, and 0 otherwise. The chosen school travels between screens as
 * the MyData intent extra, and an empty SchoolUrl or the text "Data not available" means no school
 * is chosen. OnCreate wires the views and menu, OnResume starts the location lookup, and the
 * school list, registration and category download follow from there.
 */
namespace SOLRANOR
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Security;
    using Android.App;
    using Android.Graphics;
    using Android.OS;
    using Android.Runtime;
    using Android.Support.V7.App;
    using Android.Views;
    using Android.Widget;
    using Java.Security;
    using Mono.Data.Sqlite;
    using Org.Json;
    using Android.Locations;
    using Android.Content;
    using System.IO;
    using Android.Support.V4.Widget;
    using System.Net.Security;
    using Infteh;
    using System.Data;
    using ConfigChanges = Android.Content.PM.ConfigChanges;
    using AlertDialog = Android.App.AlertDialog;
    using Newtonsoft.Json.Linq;
    using Plugin.Geolocator.Abstractions;
    using Plugin.Geolocator;

    /// <summary>
    /// Orientation and screen-size changes are declared as handled here, so rotating the device
    /// keeps this instance alive instead of rerunning OnCreate, and the location lookup and the
    /// menu rows built at runtime survive a rotation.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon",
    NoHistory = false, Theme = "@style/MyTheme",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : AppCompatActivity, SwipeRefreshLayout.IOnRefreshListener
    {
        private int previousGroup = -1;
        /// <summary>
        /// Set to 1 by BindSchoolNames once a school list has been shown; UpdateUI only looks up
        /// schools while it is 0, so later resumes or refreshes don't rebuild the list.
        /// </summary>
        private int SchoolListShown = 0;
        
        /// <summary>
        /// File name of the local SQLite database; OnCreate joins it with the personal folder into
        /// dbPath, and ResetMobUser deletes that file to clear local data.
        /// </summary>
        static string db_file = "db_dalleno.db";
        private SH101Settings _SH101Settings = new SH101Settings();

        /// <summary>
        /// Set to the current instance at the start of OnCreate, so each recreation replaces it.
        /// </summary>
        public static MainActivity Instance;

        private TextView lblUseMyLocation;
        private TextView lblNotYourSchool, lblSearchForSchoolHere;
        private RelativeLayout rlNotYourSchool;
        private EditText txtUseMyLocation;

        private Button btnGo;

        ExpandableListAdapter listAdapter;
        ExpandableListView expListView;
        List<string> listDataHeader;
        Dictionary<string, List<string>> listDataChild;

        private LinearLayout ll, llLoader, llNavigationPanel;

        protected static LinearLayout llLoaderWebView;

        protected static ProgressBar progress;

        /// <summary>
        /// Static but recreated in every OnCreate, so it is bound to the newest instance; it is
        /// shown before each background web call and hidden again from the UI-thread callback.
        /// </summary>
        private static ProgressDialog _progressDialog;

        /// <summary>
        /// Holds "latitude,longitude" after a successful fix and an empty string before one;
        /// OnResume only starts a location lookup while it is empty.
        /// </summary>
        private string LocationCoordinates;

        /// <summary>
        /// Read from the default shared preferences key Device_Unique_Id with "0" as fallback, and
        /// sent to the web service and the local tables as the IMEI value.
        /// </summary>
        public static string _DeviceId;

        /// <summary>
        /// URL of the chosen school, taken from the MyData extra; the menu handlers treat an empty
        /// string or "Data not available" as no school chosen.
        /// </summary>
        private string SchoolUrl = "";

        /// <summary>
        /// Saved text size as a string from "-2" to "4"; it matches an entry in list, so the seek
        /// bar position is found by its index.
        /// </summary>
        private string DisplayTextSize = "0";
        private string IsAutoRefresh = "0";

        private string dbPath;

        private View view_tableBottom;

        private TextView lblYourSchool;

        /// <summary>
        /// URL of the school row tapped last, kept in a field so the worker thread in SelectSchool
        /// can read it without touching the view.
        /// </summary>
        private string SelectedSchoolUrl;
        private List<string> lstCategories;

        private List<TextView> TextViewsList = new List<TextView>();

        /// <summary>
        /// Re-entry guard for Go and SelectSchool: 1 while a registration request is running, reset
        /// to 0 in every outcome, so a double tap can't send two requests.
        /// </summary>
        int CheckItemClick = 0;

        /// <summary>
        /// One-shot flag consumed by moveToNextActivity, so repeated location errors open the
        /// search screen only once per instance.
        /// </summary>
        private bool goToNextActivityWhileError = true;

        public static SwipeRefreshLayout refresher;

        private TextView lblOrMaybeHere;
        private View view_OrMaybeHere;
        private RelativeLayout rlUseMyLocation;
        private RelativeLayout rlFindLocationContainer;
        private View view_LocationNotFound;
        /// <summary>
        /// Seek bar labels "-2" to "4"; an entry's index is its bar position, so position = value +
        /// 2.
        /// </summary>
        private List<string> list;
        
        private ComboSeekBar seekBarTextSize;
        private TableRow trNavigationListHome;
        private TextView lblListItemAbout;
        private RelativeLayout rlListItemAbout;
        private TextView lblListItemShareThisApp;
        private RelativeLayout rlListItemShareThisApp;
        private TextView lblListItemEditNotification;
        private RelativeLayout rlListItemEditNotification;
        private TextView lblListItemSupport;
        private RelativeLayout rlListItemSupport;
		private TextView lblListItemResetSettings;
		private RelativeLayout rlListItemResetSettings;
        private ImageView arrowImageView1, arrowImageView2, arrowImageView3;
        private TableRow trNavigationListChildsSettings;
        private TableRow trNavigationListChildsFavorites;
        private TableRow trNavigationListChildsCategories;

        /// <summary>
        /// Binds views and reads the incoming extras before building the side menu; if building the
        /// menu throws, the user is told to select a school and the activity restarts itself.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

			Instance = this;

            #region set view id's
            SetContentView(Resource.Layout.Main);

            rlFindLocationContainer = FindViewById<RelativeLayout>(Resource.Id.zipCode);
            view_LocationNotFound = FindViewById<View>(Resource.Id.view_LocationNotFound);

            refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.swiperefresher);
            // OnRefresh on this class runs when the user pulls the layout down.
            refresher.SetOnRefreshListener(this);
            refresher.SetColorScheme(Resource.Color.speedometer_dial_hand, Resource.Color.holo_blue_bright, Resource.Color.materialColorDeepSkyBlue700
                , Resource.Color.material_deep_teal_200);

            // Indeterminate and not cancelable, so the user can't dismiss it while a request is
            // pending; the result callbacks hide it.
            _progressDialog = new ProgressDialog(this) { Indeterminate = true };
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);

            llLoaderWebView = FindViewById<LinearLayout>(Resource.Id.llLoaderWebView);
            progress = FindViewById<ProgressBar>(Resource.Id.progress);

            lblYourSchool = FindViewById<TextView>(Resource.Id.lblYourSchool);

            lblUseMyLocation = FindViewById<TextView>(Resource.Id.lblUseMyLocation);
            lblNotYourSchool = FindViewById<TextView>(Resource.Id.lblNotYourSchool);
            lblSearchForSchoolHere = FindViewById<TextView>(Resource.Id.lblSearchForSchoolHere);
            txtUseMyLocation = FindViewById<EditText>(Resource.Id.txtUseMyLocation);
            lblOrMaybeHere = FindViewById<TextView>(Resource.Id.lblOrMaybeHere);

            view_OrMaybeHere = FindViewById<View>(Resource.Id.view_OrMaybeHere);

            rlUseMyLocation = FindViewById<RelativeLayout>(Resource.Id.rlUseMyLocation);

            TextSizesHolder();

            lblNotYourSchool.SetTypeface(lblNotYourSchool.Typeface, TypefaceStyle.Italic);
            lblSearchForSchoolHere.SetTypeface(lblNotYourSchool.Typeface, TypefaceStyle.Bold);

			// Missing extras fall back to defaults: text size and auto refresh to "0", and the
			// school URL to "Data not available", which the menu handlers treat as no school.
			DisplayTextSize = Intent.GetStringExtra("DisplayTextSize") ?? "0";
			IsAutoRefresh = Intent.GetStringExtra("IsAutoRefresh") ?? "0";
			SchoolUrl = Intent.GetStringExtra("MyData") ?? "Data not available";

			Context MyAppContext = global::Android.App.Application.Context;
			ISharedPreferences prefs = global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(MyAppContext);
			// An absent key yields "0", which is then sent as the device id in every request and
			// stored in every local row.
			_DeviceId = prefs.GetString("Device_Unique_Id", "0");

            // Every query opens this one file in the personal folder; ResetMobUser deletes it to
            // clear local data.
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), db_file);
            // Starting empty makes OnResume run a location lookup for this instance.
            LocationCoordinates = "";
            #endregion set view id's

            #region business logic
            lblUseMyLocation.SetTextColor(global::Android.Graphics.Color.Black);

            rlNotYourSchool = FindViewById<RelativeLayout>(Resource.Id.rlNotYourSchool);
            rlNotYourSchool.Click += RlNotYourSchool_Click;

            llNavigationPanel = FindViewById<LinearLayout>(Resource.Id.llNavigationPanel);
            llNavigationPanel.Click += LlNavigationPanel_Click;

            view_tableBottom = FindViewById<View>(Resource.Id.view_tableBottom);

            btnGo = FindViewById<Button>(Resource.Id.btnGo);
            btnGo.Click += BtnGo_Click;

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            // Hidden at start; the toolbar's home button, LlLoader_Click and HideNavigationDrawer
            // show and hide it together with llLoader.
            ll.Visibility = ViewStates.Gone;

            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            // A tap on llLoader hides it along with ll and restores the closed-state home icon.
            llLoader.Click += LlLoader_Click;

            global::Android.Support.V7.Widget.Toolbar toolbar = FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            // The home button shows icon_toggle while closed and is handled as
            // Android.Resource.Id.Home in OnOptionsItemSelected.
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_toggle);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			toolbar.InflateMenu(Resource.Menu.home);

			// lstCategories has not been assigned yet at this point, so the categories section is
			// built with its Empty row; SelectSchool and the category download rebuild those rows
			// later.
			try
			{
				ExpandableListBind(lstCategories);

                // The spinner stays on until the location lookup or the category download turns it
                // off.
                refresher.Refreshing = true;
			}
			catch (Exception e1)
			{
                // Any failure while building the menu, such as a category id that isn't a number,
                // lands here; OK finishes and restarts this activity, passing the school URL on as
                // both SchoolUrlData and MyData.
                refresher.Refreshing = false;

                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (e, i) =>
                {
                    string _SchoolUrl = SchoolUrl;
                    var intent1 = new Intent(this, typeof(MainActivity));
                    intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                    intent1.PutExtra("SchoolUrlData", _SchoolUrl);
                    intent1.PutExtra("MyData", _SchoolUrl);
                    // Finish comes before StartActivity so the old instance leaves the back stack;
                    // the new one rereads its extras, and because DisplayTextSize is not passed it
                    // starts from "0".
                    Finish();
                    StartActivity(intent1);
                });
                builder.Show();
            }
            #endregion business logic

        }
        #region methods
        /// <summary>
        /// Checks whether any location provider is on; if so it calls UpdateUI, otherwise it asks
        /// the user to turn location on. The new thread only posts back to the UI thread, so the
        /// whole body, dialogs included, runs there.
        /// </summary>
        public void GetLocation()
        {
            new Thread(() =>
            {
                RunOnUiThread(() =>
                {
                    if (isLocationServiceEnabled())
                    {
                        try
                        {
                            ll.Visibility = ViewStates.Gone;

                            // UpdateUI is async void and returns at its first await; errors after
                            // that point are caught by its own try, so this catch only sees errors
                            // thrown before it.
                            UpdateUI();
                        }
                        catch (Exception e1)
                        {
                            refresher.Refreshing = false;

                            var builder = new AlertDialog.Builder(this);
                            builder.SetMessage("Unable to get location");
                            builder.SetCancelable(false);
                            // Reload finishes and restarts this activity with the same school URL;
                            // Skip leaves it running and opens the school search screen on top.
                            builder.SetPositiveButton("Reload", (e, i) =>
                            {
                                string _SchoolUrl = SchoolUrl;
                                var intent1 = new Intent(this, typeof(MainActivity));
                                intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                intent1.PutExtra("SchoolUrlData", _SchoolUrl);
                                intent1.PutExtra("MyData", _SchoolUrl);
                                Finish();
                                StartActivity(intent1);
                            });
                            builder.SetNegativeButton("Skip", (e, i) =>
                            {
                                StartActivity(typeof(ActivitySearchSchoolTry));
								OverridePendingTransition(Resource.Animation.pull_in_left,
	                                                      Resource.Animation.push_out_right);
							});
                            builder.Show();
                        }
                    }
                    else
                    {
                        // Clearing the URL marks no school as chosen while location is off.
                        SchoolUrl = "";

                        var builder = new AlertDialog.Builder(this);
                        builder.SetMessage("Your GPS seems to be disabled, do you want to enable it?");
                        builder.SetCancelable(false);
                        // When the settings screen closes, OnResume runs again and, since
                        // LocationCoordinates is still empty, checks the providers once more.
                        builder.SetPositiveButton("Yes", (e, i) =>
                        {
                            Intent myIntent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                            StartActivity(myIntent);
                        });
                        builder.SetNegativeButton("No", (e, i) =>
                        {
                            SchoolUrl = "";
                            StartActivity(typeof(ActivitySearchSchoolTry));
							OverridePendingTransition(Resource.Animation.pull_in_left,
													  Resource.Animation.push_out_right);
						});
                        builder.Show();
                    }

                    // Runs as soon as UpdateUI reaches its first await, so the spinner is turned
                    // off here and UpdateUI turns it back on when it starts the school lookup.
                    refresher.Refreshing = false;
                });
            }).Start();
        }
        #endregion methods

        #region events
        /// <summary>
        /// Pull-to-refresh handler: stops the spinner and reruns the location check. Once
        /// BindSchoolNames has set SchoolListShown to 1, UpdateUI still takes a new fix but skips
        /// the school lookup.
        /// </summary>
        public void OnRefresh()
        {
            refresher.Refreshing = false;

            GetLocation();
        }

        private void RlNotYourSchool_Click(object sender, EventArgs e)
        {
            try
            {
                NotYourSchool();
            }
            catch (Exception ex1)
            {
                // Errors are classified by exact message text: only the network-unreachable
                // message gets the no-internet dialog, anything else gets a short toast.
                if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    builder.SetCancelable(false);
                    builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                    {
                    });
                    builder.Show();
                }
                else
                {
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
        }

        private void LlLoader_Click(object sender, EventArgs e)
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_toggle);
        }

        /// <summary>
        /// Acts only while no registration is pending; a blank school field shows a prompt instead
        /// of sending a request. The field holds the first school's name with its URL in the hint,
        /// both set by BindSchoolNames.
        /// </summary>
        private void BtnGo_Click(object sender, EventArgs e)
        {
            if (CheckItemClick == 0)
            {
                try
                {
                    if (txtUseMyLocation.Text != "")
                    {
                        Go();
                    }
                    else
                    {
                        CheckItemClick = 0;
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Alert");
                        builder.SetMessage("Please select your school");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                        {
                        });
                        builder.Show();
                    }
                }
                catch (Exception ex1)
                {
                    // Clearing the guard lets the user try again after a failure.
                    CheckItemClick = 0;
                    if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                    {
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                        {
                        });
                        builder.Show();
                    }
                    else
                    {
                        Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }
                }
            }
        }
        #endregion events

        public override bool OnCreateOptionsMenu(IMenu menu)
		{
            MenuInflater.Inflate(Resource.Menu.toolbarmenu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

		/// <summary>
		/// Handles only the home button; every other item goes to the base class.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
            int id = item.ItemId;
			switch (id)
			{
				case Android.Resource.Id.Home:
					// Every section is collapsed and its arrow closed before toggling, so the menu
					// always opens with all sections shut.
					arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
					arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
					arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

					trNavigationListChildsSettings.Visibility = ViewStates.Gone;
			        trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
			        trNavigationListChildsCategories.Visibility = ViewStates.Gone;

			        // ll and llLoader are shown and hidden together, and the home icon switches
			        // between icon_countinous while open and icon_toggle while closed.
			        if (ll.Visibility == ViewStates.Gone)
					{
                        llLoader.Visibility = ViewStates.Visible;
                        ll.Visibility = ViewStates.Visible;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_countinous);
					}
					else
					{
                        llLoader.Visibility = ViewStates.Gone;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_toggle);
                        ll.Visibility = ViewStates.Gone;
					}
					return true;
			}

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Same effect as tapping llLoader: hides both layouts and restores the closed-state icon.
        /// </summary>
        public void HideNavigationDrawer()
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_toggle);
        }

        private void LlNavigationPanel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Opens the school's main page in ActivityWebView with CategoryId "0"; without a chosen
        /// school it closes the menu and offers to go back to ActivitySplash. The slide transition
        /// is applied in both cases.
        /// </summary>
        private void TrNavigationListHome_Click(object sender, EventArgs e)
        {
            // Both values count as no school: empty after a reset or a search, "Data not
            // available" when the MyData extra was missing.
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                string MyData = SchoolUrl;

                var intent1 = new Intent(this, typeof(ActivityWebView));
                intent1.PutExtra("DisplayTextSize", DisplayTextSize);
                intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                intent1.PutExtra("SchoolUrlData", MyData);
                intent1.PutExtra("MyData", MyData);
                string CategoryId = "0";
                intent1.PutExtra("CategoryId", CategoryId);
                StartActivity(intent1);
            }
            else
            {
				HideNavigationDrawer();
                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (s, i) =>
                {
                    // Finish runs before the splash screen starts so Back doesn't return to this
                    // instance.
                    Finish();
                    StartActivity(typeof(ActivitySplash));
                });
                builder.Show();
            }

            OverridePendingTransition(Resource.Animation.pull_in_left,
                                      Resource.Animation.push_out_right);
        }

        /// <summary>
        /// Sends a device's text size and auto-refresh setting to the profile endpoint, then
        /// mirrors them in tbl_MobUserProfile. Returns 1 when the server answered and the local
        /// write changed a row, -1 on connect failure, timeout or name-resolution failure, and 0
        /// for an empty or "0" reply or any other error. It blocks on the network, so callers run
        /// it off the UI thread.
        /// </summary>
        public int InsertMobUserProfile(string IMEI, Int32 DisplayTextSize, int IsAutoRefresh)
        {
            int retVal = 0; string response = "";

            using (SH101Settings.WebClientWithTimeout2 wc = new SH101Settings.WebClientWithTimeout2())
            {

                try
                {
                    // The values travel in the query string; the POST body itself is empty.
                    var URI = _SH101Settings.InsertUserProfileUrl
                                               + "?IMEI=" + IMEI
                                               + "&DisplayTextSize=" + DisplayTextSize.ToString()
                                               + "&IsAutoRefresh=" + IsAutoRefresh.ToString()
                                               + "&AppID=" + _SH101Settings.AppId;

                    // UploadString blocks until the reply arrives or the client gives up with a
                    // WebException.
                    response = wc.UploadString(URI, "POST", "");
                }
                catch (WebException e)
                {
                    // The status is compared by its enum name; the three network statuses become
                    // marker strings that the checks below turn into -1.
                    if (e.Status.ToString() == "ConnectFailure")
                    {
                        response = "ConnectFailure";
                    }
                    else if (e.Status.ToString() == "Timeout")
                    {
                        response = "Timeout";
                    }
                    else if (e.Status.ToString() == "NameResolutionFailure")
                    {
                        response = "NameResolutionFailure";
                    }
                    else
                    {
                        response = "";
                    }
                }
                catch (Exception e)
                {
                    response = "";
                }
            }

            // A reply counts as success when it is not empty, not "0" and not one of the three
            // markers. Example: a reply of "1" writes to SQLite, "Timeout" returns -1 without
            // touching the database, and "0" returns 0.
            if (response != "" && response != "0" && response != "ConnectFailure" && response != "Timeout" && response != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();

                    // The first statement adds a row only when this IMEI has none, and the second
                    // statement updates this IMEI's row, so both cases are handled in one command.
                    var sql = "INSERT OR IGNORE INTO tbl_MobUserProfile (IMEI,DisplayTextSize,IsAutoRefresh) select @IMEI, @DisplayTextSize, @IsAutoRefresh WHERE NOT EXISTS (SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI); " +
                              "Update tbl_MobUserProfile SET DisplayTextSize = @DisplayTextSize,IsAutoRefresh = @IsAutoRefresh WHERE IMEI = @IMEI";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@DisplayTextSize", DisplayTextSize);
                    cmd.Parameters.AddWithValue("@IsAutoRefresh", IsAutoRefresh);
                    retVal = cmd.ExecuteNonQuery();
                    conn.Close();
                    // Any positive count of changed rows is collapsed to 1, so callers can test
                    // for exactly 1.
                    if (retVal > 0)
                    {
                        retVal = 1;
                    }
                }
                catch (Exception ex)
                {
                    // A database error after a successful reply returns 0, and the connection is
                    // closed if it was left open.
                    retVal = 0;
                    if (conn != null)
                    {
                        if (conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            else if (response != "" && response != "0")
            {
                // Reached only for the three network markers, because the first test already took
                // every other reply that is not empty and not "0".
                retVal = -1;
            }
            else
            {
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Saves a text size chosen on the seek bar: shows the blocking dialog, maps the bar
        /// position to a size, sends it through InsertMobUserProfile on a worker thread, and
        /// updates DisplayTextSize only when that returns 1.
        /// </summary>
        private void SeekBarTextSize_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            if (!e.FromUser)
            {
                return;
            }
            _progressDialog.Show();
            new Thread(() =>
            {
                int ProgressValue = 0;

                // Position p maps to size p - 2, so the seven positions 0 to 6 give -2 to 4; for
                // example position 5 sends 3. A position outside 0 to 6 leaves the size at 0.
                switch (e.Progress)
                {
                    case 0:
                        {
                            ProgressValue = -2;
                            break;
                        }
                    case 1:
                        {
                            ProgressValue = -1;
                            break;
                        }
                    case 2:
                        {
                            ProgressValue = 0;
                            break;
                        }
                    case 3:
                        {
                            ProgressValue = 1;
                            break;
                        }
                    case 4:
                        {
                            ProgressValue = 2;
                            break;
                        }
                    case 5:
                        {
                            ProgressValue = 3;
                            break;
                        }
                    case 6:
                        {
                            ProgressValue = 4;
                            break;
                        }
                }
                int i = 0;
                i = InsertMobUserProfile(_DeviceId, ProgressValue, Convert.ToInt32(IsAutoRefresh));
                RunOnUiThread(() =>
                {
                    if (i == 1)
                    {
                        // Stores the new size in its string form, such as "3", which is also its
                        // label in list.
                        DisplayTextSize = Convert.ToString(ProgressValue);
                    }
                    else if (i == -1)
                    {
                        // The bar is moved back to the last saved size: FindIndex of "0" in list
                        // gives position 2. A size missing from list gives -1.
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);

                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", (object x, DialogClickEventArgs ii) =>
                        {
                        });
                        builder.Show();
                    }
                    else
                    {
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                    }
                    // Runs on every outcome so the dialog never stays up.
                    _progressDialog.Hide();
                });
            }).Start();
        }

        /// <summary>
        /// Opens ActivityAbout with the school URL and finishes this activity. The NewTask flag is
        /// needed because Android requires it when an activity is started through the application
        /// context rather than an activity.
        /// </summary>
        private void LblListItemAbout_Click(object sender, EventArgs e)
        {
            rlListItemAbout.SetBackgroundResource(Resource.Color.rect_border_gray);
            lblListItemAbout.SetBackgroundResource(Resource.Color.rect_border_gray);

            var intent1 = new Intent(this, typeof(ActivityAbout));
            intent1.PutExtra("MyData", SchoolUrl);
            intent1.SetFlags(ActivityFlags.NewTask);
            Finish();
            Android.App.Application.Context.StartActivity(intent1);
        }

        /// <summary>
        /// Marks the row gray, then after a 100 ms pause on a worker thread opens the system share
        /// chooser with the configured title as subject and the configured app link as text, and
        /// turns the row green.
        /// </summary>
        private void LblListItemShareThisApp_Click(object sender, EventArgs e)
        {
            lblListItemShareThisApp.SetBackgroundResource(Resource.Color.rect_border_gray);
            rlListItemShareThisApp.SetBackgroundResource(Resource.Color.rect_border_gray);

            new Thread(() =>
            {
                Thread.Sleep(100);

                RunOnUiThread(() =>
                {
                    var subject = _SH101Settings.AppSharingTitle;
                    var shareIntent = new Intent();
                    shareIntent.SetType("text/plain");
                    shareIntent.SetAction(Intent.ActionSend);
                    var link = _SH101Settings.AppSharingLink;

                    shareIntent.PutExtra(Intent.ExtraSubject, subject);
                    shareIntent.PutExtra(Intent.ExtraText, link);
                    // CreateChooser always shows the app picker; NewTask is needed because it is
                    // started through the application context.
                    Intent chooserIntent = Intent.CreateChooser(shareIntent, "Share via");
                    chooserIntent.SetFlags(ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(chooserIntent);

                    _progressDialog.Hide();

                    lblListItemShareThisApp.SetBackgroundResource(Resource.Color.rect_border_green);
                    rlListItemShareThisApp.SetBackgroundResource(Resource.Color.rect_border_green);
                });
            }).Start();
        }

        /// <summary>
        /// Requires a chosen school: opens ActivityNotification for it and finishes this activity;
        /// otherwise shows a prompt and restores the row's normal background on OK.
        /// </summary>
        private void LblListItemEditNotification_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.rect_border_gray);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.rect_border_gray);

                var intent1 = new Intent(this, typeof(ActivityNotification));
                intent1.PutExtra("MyData", SchoolUrl);
                intent1.SetFlags(ActivityFlags.NewTask);
                Finish();
                Android.App.Application.Context.StartActivity(intent1);
            }
            else
            {
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.rect_border_gray);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.rect_border_gray);

                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (s, i) =>
                {
                    rlListItemEditNotification.SetBackgroundResource(Resource.Color.ic_linear_layout2);
                    lblListItemEditNotification.SetBackgroundResource(Resource.Color.ic_linear_layout2);
                });
                builder.Show();
            }
        }

        /// <summary>
        /// Same pattern as About: highlights the row, finishes this activity and opens
        /// ActivitySpport with the school URL.
        /// </summary>
        private void LblListItemSupport_Click(object sender, EventArgs e)
        {
            rlListItemSupport.SetBackgroundResource(Resource.Color.rect_border_gray);
            lblListItemSupport.SetBackgroundResource(Resource.Color.rect_border_gray);

            var intent1 = new Intent(this, typeof(ActivitySpport));
            intent1.PutExtra("MyData", SchoolUrl);
            intent1.SetFlags(ActivityFlags.NewTask);
            Finish();
            Android.App.Application.Context.StartActivity(intent1);
        }

        #region clear webview caching
        /// <summary>
        /// Removes web view data kept under the app's data folder, the parent of FilesDir: the
        /// general cache folder, the web view Cache and Local Storage folders, and the webview.db
        /// and webviewCache.db databases. Folders that don't exist are skipped; any exception shows
        /// one toast and stops the remaining steps.
        /// </summary>
        public void trimCache(Context context)
        {
            try
            {
                // FilesDir.Parent is the app's data root, so this is the cache folder beside files
                // rather than one inside it.
                string dir = this.FilesDir.Parent + "/cache";

                Java.IO.File file = new Java.IO.File(dir);
                if (file != null && file.IsDirectory)
                {
                    deleteDir(file);
                }

                string dir1 = this.FilesDir.Parent + "/app_webview/Cache";

                Java.IO.File file1 = new Java.IO.File(dir1);

                string dir2 = this.FilesDir.Parent + "/app_webview/Local Storage";

                Java.IO.File file2 = new Java.IO.File(dir2);

                if (file1 != null && file1.IsDirectory)
                {
                    deleteDir(file1);
                }

                if (file2 != null && file2.IsDirectory)
                {
                    deleteDir(file2);
                }

                // DeleteDatabase works by name in the app's database folder and returns false for
                // a missing database rather than throwing.
                context.DeleteDatabase("webview.db");
                context.DeleteDatabase("webviewCache.db");
            }
            catch (Exception e)
            {
                Toast.MakeText(this, "Error : Data & catch are not cleared", ToastLength.Short).Show();
            }
        }

        // Deletes all files and subdirectories under dir.
        // Returns true if all deletions were successful.
        // If a deletion fails, the method stops attempting to delete and returns false.
        public bool deleteDir(Java.IO.File dir)
        {
            if (dir != null && dir.IsDirectory)
            {
                string[] children = dir.List();
                foreach (var name in children)
                {
                    // For a plain file IsDirectory is false, so the branch is skipped and the
                    // Delete below removes the file; this is how the recursion clears the leaves
                    // before their folders.
                    bool success = deleteDir(new Java.IO.File(dir, name));
                    if (!success)
                    {
                        return false;
                    }
                }
            }

            // The directory is now empty so delete it
            return dir.Delete();
        }
        #endregion clear webview caching

        /// <summary>
        /// Asks the web service to reset this device's data and, on a successful reply, deletes the
        /// local database, the saved school logo and the web view caches. Follows the same return
        /// convention as InsertMobUserProfile: 1 success, -1 network failure, 0 otherwise. It
        /// blocks, so it runs on the worker thread started by LblListItemResetSettings_Click.
        /// </summary>
        public int ResetMobUser(string DeviceId)
		{
			int retVal = 0; string response = "";

			using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
			{

				try
				{
					var URI = _SH101Settings.ResetMobUser
											   + "?IMEI=" + DeviceId
											   + "&AppID=" + _SH101Settings.AppId;

					response = wc.UploadString(URI, "POST", "");
				}
				catch (WebException e)
				{
					if (e.Status.ToString() == "ConnectFailure")
					{
						response = "ConnectFailure";
					}
					else if (e.Status.ToString() == "Timeout")
					{
						response = "Timeout";
					}
					else if (e.Status.ToString() == "NameResolutionFailure")
					{
						response = "NameResolutionFailure";
					}
					else
					{
						response = "";
					}
				}
				catch (Exception e)
				{
					response = "";
				}
			}

			if (response != "" && response != "0" && response != "ConnectFailure" && response != "Timeout" && response != "NameResolutionFailure")
			{
                // File.Delete doesn't throw for a missing file, so the Exists check afterwards
                // decides the result: if the file is still there the reset reports 0.
                File.Delete(dbPath);

                if (File.Exists(dbPath))
                {
                    retVal = 0;
                }
                else
                {
                    // Clearing the URL marks no school as chosen for this instance, which is
                    // replaced through ActivitySplash afterwards.
                    SchoolUrl = "";
                    retVal = 1;
                    // client_logo.png is the file that ExportBitmapAsPNG writes when a school is
                    // registered.
                    string localPath = System.IO.Path.Combine
                    (System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "client_logo.png");

                    bool exists = File.Exists(localPath);
                    if (exists)
                    {
                        File.Delete(localPath);
                    }

                    trimCache(this);
                }
            }
            else if (response != "" && response != "0")
            {
                retVal = -1;
            }
            else
            {
                retVal = 0;
            }
            return retVal;
		}
		
        /// <summary>
        /// Closes the menu, asks for confirmation and runs ResetMobUser on a worker thread. Success
        /// shows Reset Complete and restarts from ActivitySplash; a network failure shows the
        /// no-internet dialog; any other result shows a toast. Every path except success returns
        /// the row to its normal background.
        /// </summary>
        private void LblListItemResetSettings_Click(object sender, EventArgs e)
		{
            HideNavigationDrawer();
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
				rlListItemResetSettings.SetBackgroundResource(Resource.Color.rect_border_gray);
				lblListItemResetSettings.SetBackgroundResource(Resource.Color.rect_border_gray);

				try
				{
					var builder = new AlertDialog.Builder(this);

					builder.SetTitle("Alert");
					builder.SetMessage("Are you sure you want to reset all settings and remove all favorites?");
					builder.SetCancelable(false);
					builder.SetPositiveButton("OK", (e1, i) =>
					{
						_progressDialog.Show();

						new Thread(() =>
						{
							int resetResult = 0;
							resetResult = ResetMobUser(_DeviceId);
                            RunOnUiThread(() =>
							{
								// Hidden before the result dialog is built so the two don't
								// overlap.
								_progressDialog.Hide();
								if (resetResult > 0)
								{
									var builder1 = new AlertDialog.Builder(this);

									builder1.SetTitle("Reset Complete");
									builder1.SetCancelable(false);
									builder1.SetPositiveButton("OK", (s, k) =>
									{
										try
										{
											// NewTask is needed because the splash screen is
											// started through the application context; Finish ends
											// this instance first.
											Intent splashIntent = new Intent(this, typeof(ActivitySplash));
											splashIntent.SetFlags(ActivityFlags.NewTask);
											Finish();
											Android.App.Application.Context.StartActivity(splashIntent);
										}
										catch (Exception exx)
										{
											rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
											lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
											Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
										}
									});
									builder1.Show();
								}
								else if (resetResult == -1)
								{
									rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
									lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);

									var builder1 = new AlertDialog.Builder(this);
									builder1.SetTitle("Error");
									builder1.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
									builder1.SetCancelable(false);
									builder1.SetNegativeButton("OK", (object x, DialogClickEventArgs by) =>
									{
									});
									builder1.Show();
								}
								else
								{
									rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
									lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);

									Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
								}
							});
						}).Start();
					});
					builder.SetNegativeButton("Cancel", (s, i) =>
					{
						rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
						lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
					});
					builder.Show();
				}
				catch (Exception ex1)
				{
					rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
					lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
					Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
				}
			}
            else
            {
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.rect_border_gray);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.rect_border_gray);

                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (s, i) =>
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.ic_linear_layout2);
                });
                builder.Show();
            }
        }

		/// <summary>
		/// Wires the fixed menu rows (home, text size, about, share, notifications, support,
		/// reset), fills the favourites and categories sections, and sets up the three expandable
		/// headers. It must run after SetContentView, since every view is looked up by id.
		/// </summary>
		private void ExpandableListBind(List<string> lstCategories)
        {
            #region For list items
            trNavigationListHome = FindViewById<TableRow>(Resource.Id.trNavigationListHome);
            trNavigationListHome.Click += TrNavigationListHome_Click;

            // Labels for the seven seek bar stops in display order;
            // SeekBarTextSize_ProgressChanged relies on position p meaning value p - 2.
            list = new List<string>();
            list.Add("-2");
            list.Add("-1");
            list.Add("0");
            list.Add("1");
            list.Add("2");
            list.Add("3");
            list.Add("4");

            seekBarTextSize = (ComboSeekBar)this.FindViewById(Resource.Id.seekBarTextSize);

            seekBarTextSize.SetAdapter(list);
            seekBarTextSize.SetColor(Android.Graphics.Color.ParseColor("#28b7ea"));
            seekBarTextSize.SetBackgroundResource(Resource.Color.ic_linear_layout2);
            // The saved size is restored before the handler is attached, so setting the initial
            // position doesn't trigger a save. With DisplayTextSize "0" the bar starts at position
            // 2.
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
			#endregion For list items

            #region For drill down arrow

            arrowImageView1 = FindViewById<ImageView>(Resource.Id.arrowImageView1);
            arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
            arrowImageView2 = FindViewById<ImageView>(Resource.Id.arrowImageView2);
            arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
            arrowImageView3 = FindViewById<ImageView>(Resource.Id.arrowImageView3);
            arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

            TableRow trNavigationListHomeMainEmail = FindViewById<TableRow>(Resource.Id.trNavigationListHomeMainEmail);
            TableRow trNavigationListHomeMainSettings = FindViewById<TableRow>(Resource.Id.trNavigationListHomeMainSettings);
            TableRow trNavigationListHomeMainFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListHomeMainFavorites);
            trNavigationListChildsSettings = FindViewById<TableRow>(Resource.Id.trNavigationListChildsSettings);
            trNavigationListChildsFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListChildsFavorites);
            trNavigationListChildsCategories = FindViewById<TableRow>(Resource.Id.trNavigationListChildsCategories);

            // Favourites come from the local database for this device and school; categories come
            // from the list passed in.
            ExpandableListDataFavorites();
            ExpandableListDataCategories(lstCategories);


            // The headers act as an accordion: the header named Email shows the settings rows with
            // arrowImageView1, the one named Settings shows the favourites rows with
            // arrowImageView2, and the one named Favorites shows the categories rows with
            // arrowImageView3. Opening one closes the other two, and tapping an open one closes
            // all.
            trNavigationListHomeMainEmail.Click += delegate
            {
                if (trNavigationListChildsSettings.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_open);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

                    trNavigationListChildsSettings.Visibility = ViewStates.Visible;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }


            };
            trNavigationListHomeMainSettings.Click += delegate
            {
                if (trNavigationListChildsFavorites.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_open);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Visible;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };
            trNavigationListHomeMainFavorites.Click += delegate
            {
                if (trNavigationListChildsCategories.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_open);

                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Visible;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_closed);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_closed);

                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };
            #endregion For drill down arrow
        }
		
		#region drill down list using table rows
		/// <summary>
		/// Rebuilds the favourites section from tbl_MobUserFavorites for this device and school.
		/// Each favourite gets a name that opens the article and a red Delete button; no rows, a
		/// null result or any error leaves a single Empty row. It is called again after a delete to
		/// refresh the section.
		/// </summary>
		private void ExpandableListDataFavorites()
        {
			TableLayout tbNavigationListChildFavorites = (TableLayout)FindViewById(Resource.Id.tbNavigationListChildFavorites);
            // Clearing first keeps rows from piling up when the section is rebuilt.
            tbNavigationListChildFavorites.RemoveAllViews();

            try
            {
                DataSet ds = new DataSet();
                // A failed query returns null, which falls into the Empty placeholder further
                // down.
                ds = GetRecord(_DeviceId, SchoolUrl);

                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            TableRow tableRowNT = new TableRow(this);
                            tableRowNT.ContentDescription = "trNavigationListSubChildsFavorites";
                            tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
                            // pxFromDp converts density-independent sizes to pixels, so the
                            // padding and widths below scale with the screen.
                            tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 0, Convert.ToInt32(pxFromDp(this, 1)));
                            RelativeLayout rlChildFavorites = new RelativeLayout(this);
                            rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                            TextView tvChildItemFavorites = new TextView(this);
							tvChildItemFavorites.Gravity = GravityFlags.Left;
							tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 4)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
							tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 170)));
                            // The database id becomes the view id so the Delete button can be
                            // placed to its right with a RelativeLayout rule, which refers to
                            // other views by id.
                            tvChildItemFavorites.Id = Convert.ToInt32(ds.Tables[0].Rows[i]["MobUserFavorites_ID"].ToString());
                            tvChildItemFavorites.TextSize = 17;
                            tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                            // Both views carry the article URL in ContentDescription, and the
                            // click handlers read it from there.
                            tvChildItemFavorites.ContentDescription = ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString();
                            tvChildItemFavorites.Text = CapitalizeFirstLetter(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString());
                            rlChildFavorites.AddView(tvChildItemFavorites);

                            TextView tvChildItemDeleteFavorites = new TextView(this);
                            tvChildItemDeleteFavorites.Gravity = GravityFlags.Center;
                            tvChildItemDeleteFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemDeleteFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 70)));
                            tvChildItemDeleteFavorites.TextSize = 17;
                            tvChildItemDeleteFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                            tvChildItemDeleteFavorites.SetBackgroundColor(Android.Graphics.Color.ParseColor("#ee2f29"));
                            tvChildItemDeleteFavorites.ContentDescription = ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString();
                            tvChildItemDeleteFavorites.Text = "Delete";
                            rlChildFavorites.AddView(tvChildItemDeleteFavorites);
                            tableRowNT.AddView(rlChildFavorites);
                            // AddView has already given the button RelativeLayout parameters from
                            // its parent, which is why this cast works; the rules must be added
                            // after AddView for the same reason.
                            RelativeLayout.LayoutParams layoutParams = (RelativeLayout.LayoutParams)tvChildItemDeleteFavorites.LayoutParameters;
                            layoutParams.AddRule(LayoutRules.RightOf, tvChildItemFavorites.Id);
                            layoutParams.AddRule(LayoutRules.CenterVertical);
                            tvChildItemDeleteFavorites.LayoutParameters = layoutParams;
                            tbNavigationListChildFavorites.AddView(tableRowNT);
                            // Opening a favourite sends its article URL as MyData and the school
                            // URL as SchoolUrlData to ActivityWebView, then finishes this
                            // activity.
                            rlChildFavorites.Click += delegate
                            {
                                rlChildFavorites.SetBackgroundResource(Resource.Color.rect_border_gray);
                                tvChildItemFavorites.SetBackgroundResource(Resource.Color.rect_border_gray);

                                string MyData = tvChildItemFavorites.ContentDescription;

                                var intent1 = new Intent(this, typeof(ActivityWebView));
                                intent1.PutExtra("DisplayTextSize", DisplayTextSize);
                                intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                intent1.PutExtra("MyData", MyData);
                                intent1.PutExtra("SchoolUrlData", SchoolUrl);
                                intent1.SetFlags(ActivityFlags.NewTask);
                                Finish();
                                Android.App.Application.Context.StartActivity(intent1);
                            };
							// Delete runs DeleteData on a worker thread. A positive result
							// rebuilds the whole section, -1 shows the no-internet dialog, and 0
							// only hides the progress dialog, leaving the row in place.
							tvChildItemDeleteFavorites.Click += delegate
						{
							try
							{
                                _progressDialog.Show();

                                new Thread(() =>
								{
									int deleteResult = 0;
									deleteResult = DeleteData(tvChildItemDeleteFavorites.ContentDescription, _DeviceId, SchoolUrl);

									RunOnUiThread(() =>
									{
										if (deleteResult > 0)
										{
											ExpandableListDataFavorites();
										}
										else if (deleteResult == -1)
										{
											var builder = new AlertDialog.Builder(this);
											builder.SetTitle("Error");
											builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
											builder.SetCancelable(false);
											builder.SetNegativeButton("OK", (s, args) =>
											{
											});
											builder.Show();
										}
										_progressDialog.Hide();
									});
								}).Start();
							}
							catch (Exception ex)
							{
                            }
						};
						}
                    }
                    else
                    {
						// Placeholder when the query returned no favourites; id 0 and an empty
						// description mark it as not linked to any article.
						TableRow tableRowNT = new TableRow(this);
						tableRowNT.ContentDescription = "trNavigationListSubChildsFavorites";
						tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
						tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
						RelativeLayout rlChildFavorites = new RelativeLayout(this);
						rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
						TextView tvChildItemFavorites = new TextView(this);
						tvChildItemFavorites.Gravity = GravityFlags.Left;
						tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
						tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
						tvChildItemFavorites.Id = 0;
						tvChildItemFavorites.TextSize = 17;
						tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
						tvChildItemFavorites.ContentDescription = "";
						tvChildItemFavorites.Text = "Empty";
						rlChildFavorites.AddView(tvChildItemFavorites);

						tableRowNT.AddView(rlChildFavorites);
						tbNavigationListChildFavorites.AddView(tableRowNT);
					}
                }
                else
                {
					// Same placeholder when GetRecord returned null or no tables.
					TableRow tableRowNT = new TableRow(this);
					tableRowNT.ContentDescription = "trNavigationListSubChildsFavorites";
					tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
					tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
					RelativeLayout rlChildFavorites = new RelativeLayout(this);
					rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
					TextView tvChildItemFavorites = new TextView(this);
					tvChildItemFavorites.Gravity = GravityFlags.Left;
					tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
					tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
					tvChildItemFavorites.Id = 0;
					tvChildItemFavorites.TextSize = 17;
					tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
					tvChildItemFavorites.ContentDescription = "";
					tvChildItemFavorites.Text = "Empty";
					rlChildFavorites.AddView(tvChildItemFavorites);

					tableRowNT.AddView(rlChildFavorites);
					tbNavigationListChildFavorites.AddView(tableRowNT);
				}
            }
			catch (Exception ex)
            {
                // Same placeholder for any error while building the rows.
                TableRow tableRowNT = new TableRow(this);
                tableRowNT.ContentDescription = "trNavigationListSubChildsFavorites";
                tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
                tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
				RelativeLayout rlChildFavorites = new RelativeLayout(this);
				rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
				TextView tvChildItemFavorites = new TextView(this);
				tvChildItemFavorites.Gravity = GravityFlags.Left;
				tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
				tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                tvChildItemFavorites.Id = 0;
                tvChildItemFavorites.TextSize = 17;
                tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                tvChildItemFavorites.ContentDescription = "";
				tvChildItemFavorites.Text = "Empty";
				rlChildFavorites.AddView(tvChildItemFavorites);

				tableRowNT.AddView(rlChildFavorites);
                tbNavigationListChildFavorites.AddView(tableRowNT);
            }
        }

        /// <summary>
        /// Rebuilds the categories section from strings of the form id~name*link, one row per
        /// entry, or a single Empty row for a null or empty list. A tap opens the category link in
        /// ActivityWebView with the id as CategoryId. Errors are rethrown to the caller, so
        /// OnCreate's catch handles a malformed entry.
        /// </summary>
        private void ExpandableListDataCategories(List<string> lstCategories)
        {
            TableLayout tbNavigationListChildCategories = (TableLayout)FindViewById(Resource.Id.tbNavigationListChildCategories);
            tbNavigationListChildCategories.RemoveAllViews();
            
            try
            {
                // A null list is treated like an empty one and gets the Empty row.
                if (lstCategories != null && lstCategories.Count > 0)
                {
                    for (int i = 0; i < lstCategories.Count; i++)
                    {
                        TableRow tableRowNT = new TableRow(this);
                        tableRowNT.ContentDescription = "trNavigationListSubChildCategories";
                        tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
                        tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));
                        RelativeLayout rlChildCategories = new RelativeLayout(this);
                        rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                        TextView tvChildItemCategories = new TextView(this);
						tvChildItemCategories.Gravity = GravityFlags.Left;
						tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
						tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
						tvChildItemCategories.TextSize = 17;
                        tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));

                        // Parsing example: "12~Sports &amp; Clubs*L" splits on '~' into "12" and
                        // "Sports &amp; Clubs*L", then on '*' into the name and L. The view id
                        // becomes 12, the text "Sports & Clubs" and the description L. A
                        // non-numeric id or a missing '~' or '*' throws here.
                        char[] delimiter1 = new char[] { '~' };
                        string[] arr1 = lstCategories[i].Split(delimiter1);
                        tvChildItemCategories.Id = Convert.ToInt32(arr1[0].Trim());
                        char[] delimiter2 = new char[] { '*' };
                        string[] arr2 = arr1[1].Split(delimiter2);
                        tvChildItemCategories.Text = arr2[0].Replace("&amp;", "&");
                        tvChildItemCategories.ContentDescription = arr2[1];
                        rlChildCategories.AddView(tvChildItemCategories);
                        tableRowNT.AddView(rlChildCategories);
                        tbNavigationListChildCategories.AddView(tableRowNT);
                        tvChildItemCategories.Click += delegate
                        {
                            if (SchoolUrl != "" && SchoolUrl != "Data not available")
                            {
                                rlChildCategories.SetBackgroundResource(Resource.Color.rect_border_gray);
                                tvChildItemCategories.SetBackgroundResource(Resource.Color.rect_border_gray);

                                string MyData = tvChildItemCategories.ContentDescription;

                                var intent1 = new Intent(this, typeof(ActivityWebView));
                                intent1.PutExtra("DisplayTextSize", DisplayTextSize);
                                intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                intent1.PutExtra("MyData", MyData);
                                intent1.PutExtra("SchoolUrlData", SchoolUrl);
                                string CategoryId = "0";
                                // A view id of 0 is sent as "0", the same value the home row uses.
                                if (tvChildItemCategories.Id != 0)
                                {
                                    CategoryId = tvChildItemCategories.Id.ToString();
                                }
                                intent1.PutExtra("CategoryId", CategoryId);
                                intent1.SetFlags(ActivityFlags.NewTask);
                                Android.App.Application.Context.StartActivity(intent1);
                            }
                        };
                    }
                }
                else
                {
					TableRow tableRowNT = new TableRow(this);
					tableRowNT.ContentDescription = "trNavigationListSubChildsCategories";
					tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
					tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
					RelativeLayout rlChildCategories = new RelativeLayout(this);
					rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
					TextView tvChildItemCategories = new TextView(this);
					tvChildItemCategories.Gravity = GravityFlags.Left;
					tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
					tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
					tvChildItemCategories.TextSize = 17;
					tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
					tvChildItemCategories.ContentDescription = "";
					tvChildItemCategories.Text = "Empty";
					rlChildCategories.AddView(tvChildItemCategories);
					tableRowNT.AddView(rlChildCategories);
					tbNavigationListChildCategories.AddView(tableRowNT);
				}
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion drill down list using table rows
		
		/// <summary>
		/// Multiplies by the screen density: 15 dp at density 2.0 gives 30 px, and at 2.625 gives
		/// 39.375, which Convert.ToInt32 at the call sites rounds to 39.
		/// </summary>
		public static float pxFromDp(Context context, float dp)
        {
            return dp * context.Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// Removes one favourite: the server is told first, and only on a successful reply is the
        /// matching row deleted from tbl_MobUserFavorites. Returns the number of local rows
        /// deleted, -1 for the three network failures, and 0 for an empty or "0" reply or a
        /// database error; a successful reply with no matching local row also returns 0.
        /// </summary>
        public int DeleteData(string FavoriteArticleURL, string DeviceId, string SchoolURL)
        {
            int retVal = 0; string response = "";

            using (SH101Settings.WebClientWithTimeout2 wc = new SH101Settings.WebClientWithTimeout2())
            {

                try
                {
                    // The server call names the favourite by device and article URL, while the
                    // local delete also matches the school URL.
                    var URI = _SH101Settings.DeleteUserFavorites
                                               + "?IMEI=" + DeviceId
                                               + "&FavoriteArticleURL=" + System.Uri.EscapeDataString(FavoriteArticleURL)
                                               + "&AppID=" + _SH101Settings.AppId;

                    response = wc.UploadString(URI, "POST", "");
                }
                catch (WebException e)
                {
                    if (e.Status.ToString() == "ConnectFailure")
                    {
                        response = "ConnectFailure";
                    }
                    else if (e.Status.ToString() == "Timeout")
                    {
                        response = "Timeout";
                    }
                    else if (e.Status.ToString() == "NameResolutionFailure")
                    {
                        response = "NameResolutionFailure";
                    }
                    else
                    {
                        response = "";
                    }
                }
                catch (Exception e)
                {
                    response = "";
                }
            }

            if (response != "" && response != "0" && response != "ConnectFailure" && response != "Timeout" && response != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();

                    var sql = "DELETE FROM tbl_MobUserFavorites WHERE FavoriteArticleURL = @FavoriteArticleURL AND IMEI = @IMEI AND SchoolURL = @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);                    
                    retVal = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    retVal = 0;
                    if (conn != null)
                    {
                        if (conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            else if (response != "" && response != "0")
            {
                retVal = -1;
            }
            else
            {
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Upper-cases only the first character and keeps the rest unchanged: "school news" becomes
        /// "School news".
        /// </summary>
        public string CapitalizeFirstLetter(string s)
        {
            // Check for empty string.  
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            // Return char and concat substring.  
            if (s.Length == 1)
            {
                return s.ToUpper();
            }
            // Remove(1) keeps just the first character, which is then upper-cased and joined to
            // the rest.
            return s.Remove(1).ToUpper() + s.Substring(1);
        }
    
        private void FnGetListData()
        {
            try
            {
                listDataHeader = new List<string>();
                listDataChild = new Dictionary<string, List<string>>();

                // Adding child data
                listDataHeader.Add("HOME");
                listDataHeader.Add("SETTINGS");
                listDataHeader.Add("FAVORITES");
                listDataHeader.Add("CATEGORIES");

                var HomeList = new List<string>();

                var SettingList = new List<string>();
                SettingList.Add("Display Text Size");

				SettingList.Add("About");
				SettingList.Add("Share this App");
				SettingList.Add("Support");
				SettingList.Add("Reset Settings");

				#region FavoriteList

				var FavoriteList = new List<string>();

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
                                FavoriteList.Add(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString()
												 + "*" + ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString());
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
                catch (Exception e1)
                {
                    throw e1;
                }
                #endregion FavoriteList

                lstCategories = new List<string>();
                if (SchoolUrl == "" || SchoolUrl == "Data not available")
                {
                    lstCategories.Add("Empty");
                }
                else
                {
                    lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                }

                listDataChild.Add(listDataHeader[0], HomeList); // Header, Child data
                listDataChild.Add(listDataHeader[1], SettingList);
                listDataChild.Add(listDataHeader[2], FavoriteList);
                listDataChild.Add(listDataHeader[3], lstCategories);
            }
            catch (Exception ex)
            {
                if (ex.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    builder.SetCancelable(false);
                    builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                    {
                    });
                    builder.Show();
                }
                else
                {
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation instead of leaving at once; OK calls FinishAffinity, which closes
        /// this activity and the ones below it in its task that share its affinity. Cancel leaves
        /// everything as it was.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Are you sure you want to exit?");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (s, i) =>
                {
                    FinishAffinity();
                });
                builder.SetNegativeButton("Cancel", (s, i) =>
                {
                });
                builder.Show();
            }
            catch (Exception ex1)
            {
                if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    builder.SetCancelable(false);
                    builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                    {
                    });
                    builder.Show();
                }
                else
                {
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
        }

        /// <summary>
        /// Reads all stored categories with those whose slug is campus first, since the UNION ALL
        /// appends the other rows after them. The adapter opens and closes the connection itself.
        /// Any error, such as a missing table, returns null, which GetCategaryData treats like an
        /// empty table.
        /// </summary>
        public DataSet GetCategories()
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);
                var sql = "SELECT * FROM tbl_Category where CategorySlug = 'campus' UNION ALL SELECT * FROM tbl_Category where CategorySlug <> 'campus'";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Downloads the school's category list, replaces tbl_Category with it and rebuilds the
        /// categories section. The list is returned at once and filled later on the UI thread, so a
        /// caller sees it empty on return; the menu rows are built inside the loop, not from the
        /// returned list.
        /// </summary>
        public List<string> SaveCategiesLocal(string url)
        {
            List<string> _ListCategary = new List<string>();

            new Thread(() =>
            {
                string str = "";
                using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        str = wc.DownloadString(url);
                        // The reply is a bare JSON array; wrapping it as the value of results lets
                        // Org.Json read it through a JSONObject.
                        str = "{\"results\":" + str + "}";
                        new JSONObject(str).GetJSONArray("results");
                    }
                    catch (Exception ex)
                    {
                        // A failed download, or a reply that is no JSON array, leaves str empty, so
                        // the UI-thread step below only stops the spinner and the list holds just Empty.
                        str = "";
                        _ListCategary.Add("Empty");
                    }
                }

                RunOnUiThread(() =>
                {
                    if (str != "")
                    {
                        JSONObject jsonObject = new JSONObject(str);
                        JSONArray responseArray = jsonObject.GetJSONArray("results");

                        using (SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath))
                        {
                            conn.Open();
                            using (SqliteCommand cmd = new SqliteCommand(conn))
                            {
                                // VACUUM after the delete shrinks the file; it runs before the
                                // transaction below because SQLite can't vacuum inside a
                                // transaction.
                                cmd.CommandText = "DELETE FROM tbl_Category; VACUUM;";
                                cmd.ExecuteNonQuery();

                                // The inserts share one transaction, committed after the loop, so
                                // they are written together.
                                using (SqliteTransaction transaction = conn.BeginTransaction())
                                {
                                    // The old rows are removed before the loop adds one row per
                                    // visible category.
                                    TableLayout tbNavigationListChildCategories = (TableLayout)FindViewById(Resource.Id.tbNavigationListChildCategories);
                                    tbNavigationListChildCategories.RemoveAllViews();

                                    for (int i = 0; i < responseArray.Length(); i++)
                                    {
                                        try
                                        {
                                            JSONObject category = responseArray.GetJSONObject(i);

                                            cmd.CommandText = "INSERT OR IGNORE INTO tbl_Category (CategoryID,CategoryNameLowerCase,CategoryName,CategoryUrl, CategorySlug) select @CategoryID,@CategoryNameLowerCase, @CategoryName, @CategoryUrl, @CategorySlug";
                                            cmd.Parameters.AddWithValue("@CategoryID", category.GetString("id"));
                                            cmd.Parameters.AddWithValue("@CategoryNameLowerCase", category.GetString("name").ToLower());
                                            cmd.Parameters.AddWithValue("@CategoryName", category.GetString("name"));
                                            cmd.Parameters.AddWithValue("@CategoryUrl", category.GetString("link"));
                                            cmd.Parameters.AddWithValue("@CategorySlug", category.GetString("slug"));
                                            cmd.ExecuteNonQuery();

                                            // Builds the same id~name*link form that
                                            // ExpandableListDataCategories parses.
                                            string categoryItem = category.GetString("id") + "~" + category.GetString("name") + "*" + category.GetString("link");

                                            List<string> hideCategoryItems = new List<string>();
                                            hideCategoryItems = _SH101Settings.GetListHidecategoryItems();
                                            string categoryNameLowerCase = category.GetString("name").ToLower();

                                            // Names on the hide list are still saved to the table
                                            // but get no menu row; the comparison uses the
                                            // lower-cased name.
                                            if (!hideCategoryItems.Exists(x => x == categoryNameLowerCase))
                                            {
                                                _ListCategary.Add(categoryItem);

                                                TableRow tableRowNT = new TableRow(this);
                                                tableRowNT.ContentDescription = "trNavigationListSubChildCategories";
                                                tableRowNT.SetBackgroundResource(Resource.Drawable.ic_linear_layout2);
                                                tableRowNT.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));
                                                RelativeLayout rlChildCategories = new RelativeLayout(this);
                                                rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                                                TextView tvChildItemCategories = new TextView(this);
                                                tvChildItemCategories.Gravity = GravityFlags.Left;
                                                tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                                                tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                                                tvChildItemCategories.TextSize = 17;
                                                tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                                                // Same view id, text and link handling as
                                                // ExpandableListDataCategories, so rows look and
                                                // behave the same whichever path built them.
                                                tvChildItemCategories.Id = Convert.ToInt32(category.GetString("id"));
                                                tvChildItemCategories.Text = category.GetString("name").Replace("&amp;", "&");
                                                tvChildItemCategories.ContentDescription = category.GetString("link");
                                                rlChildCategories.AddView(tvChildItemCategories);
                                                tableRowNT.AddView(rlChildCategories);
                                                tbNavigationListChildCategories.AddView(tableRowNT);
                                                tvChildItemCategories.Click += delegate
                                                {
                                                    if (SchoolUrl != "" && SchoolUrl != "Data not available")
                                                    {
                                                        rlChildCategories.SetBackgroundResource(Resource.Color.rect_border_gray);
                                                        tvChildItemCategories.SetBackgroundResource(Resource.Color.rect_border_gray);

                                                        string MyData = tvChildItemCategories.ContentDescription;

                                                        var intent1 = new Intent(this, typeof(ActivityWebView));
                                                        intent1.PutExtra("DisplayTextSize", DisplayTextSize);
                                                        intent1.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                                        intent1.PutExtra("MyData", MyData);
                                                        intent1.PutExtra("SchoolUrlData", SchoolUrl);
                                                        string CategoryId = "0";
                                                        if (tvChildItemCategories.Id != 0)
                                                        {
                                                            CategoryId = tvChildItemCategories.Id.ToString();
                                                        }
                                                        intent1.PutExtra("CategoryId", CategoryId);
                                                        intent1.SetFlags(ActivityFlags.NewTask);
                                                        Android.App.Application.Context.StartActivity(intent1);
                                                    }
                                                };
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A malformed category is skipped; the loop goes on
                                            // with the next one.
                                            continue;
                                        }
                                    }
                                    transaction.Commit();
                                }
                            }
                            conn.Close();
                        }
                    }

                    // Runs even when nothing was downloaded, so the spinner always stops.
                    refresher.Refreshing = false;
                });
            }).Start();

            return _ListCategary;
        }

        /// <summary>
        /// Builds the category list from the local table when it has rows, filtering out hidden
        /// names; an empty table or a failed read downloads from url through SaveCategiesLocal
        /// instead, whose list fills in later. Example: rows (5, Campus, L1) and (7, Sports, L2)
        /// with nothing hidden give "5~Campus*L1" and "7~Sports*L2", campus first because of the
        /// ordering in GetCategories.
        /// </summary>
        private List<string> GetCategaryData(string url)
        {
            List<string> _ListCategary = new List<string>();

            refresher.Refreshing = false;

            DataSet ds = new DataSet();
            ds = GetCategories();

            if (ds != null && ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        List<string> hideCategoryItems = new List<string>();
                        hideCategoryItems = _SH101Settings.GetListHidecategoryItems();
                        // The stored lower-case name is lowered again before the hide-list check,
                        // so the match doesn't depend on how it was saved.
                        string categoryNameLowerCase = ds.Tables[0].Rows[i]["CategoryNameLowerCase"].ToString().ToLower();

                        if (!hideCategoryItems.Exists(x => x == categoryNameLowerCase))
                        {
                            _ListCategary.Add(ds.Tables[0].Rows[i]["CategoryID"].ToString()
                                              + "~" + ds.Tables[0].Rows[i]["CategoryName"].ToString()
                                              + "*" + ds.Tables[0].Rows[i]["CategoryUrl"].ToString());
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
        /// Turns a reverse-geocoding URL into at most two strings: the formatted address of the
        /// first result, then the raw JSON of schools near that result's postal code. Without a
        /// postal code, or if the school request fails, it returns an empty list even though the
        /// address was found. It blocks on the network, so UpdateUI calls it from a worker thread.
        /// </summary>
        private List<string> GetSchools(string addressUrl)
        {
            List<string> _strAddressAndSchools = new List<string>();
            try
            {
                string formattedAddress = "";
                string zipCode = "";
                string schools = "";

                using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        // Setting Proxy to null sends the request directly, without a proxy
                        // lookup.
                        wc.Proxy = null;
                        string addressResponse = wc.DownloadString(addressUrl);
                        if (addressResponse != "" && addressResponse != "0")
                        {
                            JObject addressJson = JObject.Parse(addressResponse);
                            // An empty results array makes this index throw; the catch below turns
                            // that into an empty postal code.
                            formattedAddress = addressJson["results"][0]["formatted_address"].ToString();
                            _strAddressAndSchools.Add(formattedAddress);

                            addressResponse = addressJson["results"][0]["address_components"].ToString();
                            // The components array is wrapped as results so it can be walked
                            // through a JObject.
                            JObject componentsJson = JObject.Parse("{\"results\":" + addressResponse + "}");

                            int found = 0;
                            // Each component holds names and a types list; the first component
                            // whose types include postal_code supplies its short_name, and found
                            // then stops the outer loop at the next component.
                            foreach (JToken component in componentsJson["results"])
                            {
                                if (found == 0)
                                {
                                    foreach (JToken token in component)
                                    {
                                        JProperty property = (JProperty)token;
                                        found = 0;
                                        string propertyName = property.Name;
                                        JToken propertyValue = property.Value;
                                        if (propertyName == "types")
                                        {
                                            if (propertyValue.ToString().Contains("postal_code"))
                                            {
                                                zipCode = Convert.ToString(component["short_name"]);
                                                found = 1;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            zipCode = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        zipCode = "";
                    }
                }

                if (zipCode != "")
                {
                    try
                    {
                        using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
                        {
                            wc.Proxy = null;
                            // The school query is the settings prefix, the postal code and the
                            // settings suffix joined directly.
                            string schoolUrl = _SH101Settings.GetSchoolByLocationUrl + zipCode + _SH101Settings.GetSchoolByLocationRadious;
                            schools = wc.DownloadString(schoolUrl);
                            // The school JSON is kept as a raw string; BindSchoolNames parses it.
                            if (schools != "")
                            {
                                _strAddressAndSchools.Add(schools);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure here discards the address too, so the caller shows nothing.
                        _strAddressAndSchools = new List<string>();
                    }
                }
                else
                {
                    _strAddressAndSchools = new List<string>();
                }
            }
            catch (Exception ex)
            {
                _strAddressAndSchools = new List<string>();
            }
            return _strAddressAndSchools;
        }

        /// <summary>
        /// Fills the school table from a JSON array of objects with SchoolName, SchoolURL and
        /// SchoolSuffix. The first school is prefilled into txtUseMyLocation, with its name as the
        /// text and its URL as the hint, so Go can register it without a tap; each row registers
        /// its own school on tap through SelectSchool. An empty array shows School not found
        /// instead, and SchoolListShown is set to 1 in either case.
        /// </summary>
        private void BindSchoolNames(string SchoolListString)
        {
            // The "or maybe here" label stays hidden unless some school has a suffix.
            lblOrMaybeHere.Visibility = ViewStates.Gone;
            view_OrMaybeHere.Visibility = ViewStates.Gone;

            JSONObject jsonObject = new JSONObject("{\"results\":" + SchoolListString + "}");
            JSONArray schoolArray = jsonObject.GetJSONArray("results");

            TableLayout tbSchoolNames = (TableLayout)FindViewById(Resource.Id.tbSchoolNames);
            tbSchoolNames.RemoveAllViews();

            if (schoolArray.Length() > 0)
            {
                Display display = WindowManager.DefaultDisplay;
                // Display.Width is the full screen width in pixels; the rows are sized from it.
                int width = display.Width;

                for (int i = 0; i < schoolArray.Length(); i++)
                {
                    if (i == 0)
                    {
                        txtUseMyLocation.SetSingleLine();
                        // The URL goes into the hint rather than the text, and Go reads it back
                        // from there.
                        txtUseMyLocation.Hint = schoolArray.GetJSONObject(i).GetString("SchoolURL");
                        txtUseMyLocation.Text = schoolArray.GetJSONObject(i).GetString("SchoolName");
                    }

                    TableRow tableRow = new TableRow(this);
                    TextView tv1 = new TextView(this);
                    TextViewsList.Add(tv1);
                    tv1.SetWidth(width);
                    // Every row after the first gets a top border, so borders separate rows
                    // without one above the first.
                    if (i != 0)
                    {
                        tableRow.SetBackgroundResource(Resource.Drawable.border_top);
                    }
                    tv1.Gravity = GravityFlags.Left;
                    tv1.SetPadding(50, 27, 50, 27);
                    tv1.TextSize = 18;
                    // The school URL rides in ContentDescription; SelectSchool reads it back.
                    tv1.ContentDescription = schoolArray.GetJSONObject(i).GetString("SchoolURL");
                    tv1.Text = schoolArray.GetJSONObject(i).GetString("SchoolName");
                    tv1.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey_dark));

                    if (!schoolArray.GetJSONObject(i).IsNull("SchoolSuffix"))
                    {
                        // An empty suffix makes the name span both columns of the row.
                        if (schoolArray.GetJSONObject(i).GetString("SchoolSuffix") == "")
                        {
                            tableRow.AddView(tv1);
                            TableRow.LayoutParams layoutParams = (TableRow.LayoutParams)tv1.LayoutParameters;
                            layoutParams.Span = 2;
                            tv1.LayoutParameters = layoutParams;
                        }
                        else
                        {
                            lblOrMaybeHere.Visibility = ViewStates.Visible;
                            view_OrMaybeHere.Visibility = ViewStates.Visible;

                            TextView tv2 = new TextView(this);
                            // With a suffix the name takes 63% of the width and the suffix the
                            // rest: on a 1080 px screen, 1080 * 63 / 100 = 680 and the suffix gets
                            // 400. Integer division rounds down, and the remainder goes to the
                            // suffix.
                            tv1.SetWidth(width * 63 / 100);
                            tv2.SetWidth(width - width * 63 / 100);
                            tv1.SetPadding(50, 27, 25, 27);
                            tv2.SetPadding(25, 27, 50, 27);
                            // Aligns the label with the left padding of the name column.
                            lblOrMaybeHere.SetPadding(tv1.PaddingLeft, 27, rlUseMyLocation.PaddingLeft, 27);
                            tv2.TextSize = 14;
                            tv2.Gravity = GravityFlags.Left;
                            tv2.Text = schoolArray.GetJSONObject(i).GetString("SchoolSuffix");
                            tableRow.AddView(tv1);
                            tableRow.AddView(tv2);
                        }
                    }
                    else
                    {
                        tableRow.AddView(tv1);
                        TableRow.LayoutParams layoutParams = (TableRow.LayoutParams)tv1.LayoutParameters;
                        layoutParams.Span = 2;
                        tv1.LayoutParameters = layoutParams;
                    }

                    tbSchoolNames.AddView(tableRow);
                    tv1.Click += delegate
                    {
                        SelectSchool(tv1);
                    };
                }

                view_LocationNotFound.Visibility = ViewStates.Gone;
                rlFindLocationContainer.Visibility = ViewStates.Visible;
            }
            else
            {
                // With no schools the search container is hidden, and the not-found view and the
                // bottom line are shown.
                rlFindLocationContainer.Visibility = ViewStates.Gone;
                view_LocationNotFound.Visibility = ViewStates.Visible;

                TableRow tableRow = new TableRow(this);
                TextView tvNotFound = new TextView(this);
                tvNotFound.Gravity = GravityFlags.Center;
                tvNotFound.SetPadding(0, 27, 0, 27);
                tvNotFound.TextSize = 18;
                tvNotFound.Text = "School not found";
                tvNotFound.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey));
                tableRow.AddView(tvNotFound);
                tbSchoolNames.AddView(tableRow);
                view_tableBottom.Visibility = ViewStates.Visible;
            }

            // Stops UpdateUI from looking up schools again for this instance.
            SchoolListShown = 1;
        }

        /// <summary>
        /// True when either the GPS or the network provider is on; a provider that can't be queried
        /// counts as off.
        /// </summary>
        public bool isLocationServiceEnabled()
        {
            bool gpsEnabled = false;
            bool networkEnabled = false;

            LocationManager locationManager = (LocationManager)GetSystemService(LocationService);

            try
            {
                gpsEnabled = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            }
            catch (Exception ex)
            {
            }

            try
            {
                networkEnabled = locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
            }
            catch (Exception ex)
            {
            }

            return gpsEnabled | networkEnabled;
        }

        /// <summary>
        /// Registers a device with a school: downloads the school logo and saves it as
        /// client_logo.png, then posts the registration and, on success, records it in
        /// tbl_MobUserNotification. The registration is sent only when a logo bitmap was obtained.
        /// Returns the local row count on success, -1 for a network failure in either request, and
        /// 0 otherwise.
        /// </summary>
        public int InsertMobUserNotification(string IMEI, string SchoolURL, int IsNotification, int Active)
        {
            int retVal = 0; string response = "";
            Android.Graphics.Bitmap schoolLogo = null;

            try
            {
                schoolLogo = GetSchoolLogo(SchoolURL);
                if (schoolLogo != null)
                {
                    ExportBitmapAsPNG(schoolLogo);
                }
            }
            catch (WebException e)
            {
                // A network failure while fetching the logo sets the same markers as the
                // registration call, so it ends as -1; any other logo error ends as 0 because
                // response stays empty.
                schoolLogo = null;
                if (e.Status.ToString() == "ConnectFailure")
                {
                    response = "ConnectFailure";
                }
                else if (e.Status.ToString() == "Timeout")
                {
                    response = "Timeout";
                }
                else if (e.Status.ToString() == "NameResolutionFailure")
                {
                    response = "NameResolutionFailure";
                }
                else
                {
                    response = "";
                }
            }
            catch (Exception e)
            {
                schoolLogo = null;
            }

            // Without a logo nothing is posted, and response keeps the value set above.
            if (schoolLogo != null)
            {
                using (SH101Settings.WebClientWithTimeout2 wc = new SH101Settings.WebClientWithTimeout2())
                {
                    try
                    {
                        var URI = _SH101Settings.InsertUserNotificationUrl
                                                   + "?IMEI=" + IMEI
                                                   + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolURL)
                                                   + "&IsNotification=" + IsNotification.ToString()
                                                   + "&Active=" + Active.ToString()
                                                   + "&FCMREGKEY=&AppID=" + _SH101Settings.AppId
                                                   + "&AppType=" + _SH101Settings.AppType;

                        response = wc.UploadString(URI, "POST", "");
                    }
                    catch (WebException e)
                    {
                        if (e.Status.ToString() == "ConnectFailure")
                        {
                            response = "ConnectFailure";
                        }
                        else if (e.Status.ToString() == "Timeout")
                        {
                            response = "Timeout";
                        }
                        else if (e.Status.ToString() == "NameResolutionFailure")
                        {
                            response = "NameResolutionFailure";
                        }
                        else
                        {
                            response = "";
                        }
                    }
                    catch (Exception e)
                    {
                        response = "";
                    }
                }
            }

            if (response != "" && response != "0" && response != "ConnectFailure" && response != "Timeout" && response != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();

                    // Three statements: add a row for this device and school if missing, set its
                    // notification and active flags, and mark every other school of this device as
                    // inactive, so one school stays active per device. Example: registering school
                    // B while A was active leaves A with Active 0 and B with Active 1.
                    var sql = "INSERT OR IGNORE INTO tbl_MobUserNotification (IMEI,SchoolURL,IsNotification, Active) select @IMEI, @SchoolURL, @IsNotification, @Active WHERE NOT EXISTS (SELECT * FROM tbl_MobUserNotification WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL); " +
                              "Update tbl_MobUserNotification SET IsNotification = @IsNotification, Active = @Active  WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL; " +
                              "Update tbl_MobUserNotification SET Active = 0 WHERE IMEI = @IMEI AND SchoolURL != @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    cmd.Parameters.AddWithValue("@IsNotification", IsNotification);
                    cmd.Parameters.AddWithValue("@Active", Active);
                    // The count is not collapsed to 1; callers test for a value above 0.
                    retVal = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    retVal = 0;
                    if (conn != null)
                    {
                        if (conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            else if (response != "" && response != "0")
            {
                retVal = -1;
            }
            else
            {
                retVal = 0;
            }
            return retVal;
        }

        /// <summary>
        /// Asks the logo endpoint for this school's logo address, strips the quotation marks of the
        /// JSON string reply, and loads the image from that address through the settings helper.
        /// Network errors are not caught here; they reach InsertMobUserNotification.
        /// </summary>
        private Android.Graphics.Bitmap GetSchoolLogo(string SchoolURL)
        {
            Android.Graphics.Bitmap imageBitmap = null;

            using (SH101Settings.WebClientWithTimeout wc = new SH101Settings.WebClientWithTimeout())
            {
                string logoResponse = wc.DownloadString(_SH101Settings.GetSchoolLogoUrl + System.Uri.EscapeDataString(SchoolURL));
                // The reply is a JSON string, so removing every double quote leaves the bare
                // address.
                string logoUrl = logoResponse.Replace("\"", "");
                if (logoUrl != "" && logoUrl != "0")
                {
                    imageBitmap = _SH101Settings.GetImageBitmapFromUrl(logoUrl);
                }
            }
            return imageBitmap;
        }

        /// <summary>
        /// Writes the bitmap over client_logo.png in the personal folder, ignoring any error. PNG
        /// is lossless, so Android ignores the quality value 100 for this format.
        /// </summary>
        private void ExportBitmapAsPNG(Android.Graphics.Bitmap bitmap)
        {
            try
            {
                string personalPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                string filePath = System.IO.Path.Combine(personalPath, "client_logo.png");
                FileStream stream = new FileStream(filePath, FileMode.Create);
                bitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
                stream.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the favourites stored for a device and school, or null on any error; the adapter
        /// opens and closes the connection itself.
        /// </summary>
        public DataSet GetRecord(string DeviceId, string SchoolURL)
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);
                var sql = "SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                ds = null;
            }
            return ds;
        }

        public DataSet GetFontSizeRecord(string DeviceId)
        {
            DataSet ds = new DataSet();
            try
            {
                SqliteConnection conn = new SqliteConnection("Data Source=" + dbPath);
                Console.WriteLine(conn);
                var sql = "SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    SqliteDataAdapter adapter = new SqliteDataAdapter(cmd);
                    adapter.Fill(ds);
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

        #region methods
        /// <summary>
        /// Highlights the row, clears the chosen school and opens ActivitySearchSchoolTry with an
        /// empty MyData, leaving this activity on the back stack.
        /// </summary>
        private void NotYourSchool()
        {
            try
            {
                rlNotYourSchool.SetBackgroundColor(Resources.GetColor(Resource.Color.materialColorDeepSkyBlue700));

                SchoolUrl = "";
                string _SchoolUrl = SchoolUrl;

                var intent1 = new Intent(this, typeof(ActivitySearchSchoolTry));
                intent1.PutExtra("MyData", _SchoolUrl);
                StartActivity(intent1);
                OverridePendingTransition(Resource.Animation.pull_in_left,
                                          Resource.Animation.push_out_right);
            }
            catch (Exception ex1)
            {
                if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    builder.SetCancelable(false);
                    builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                    {
                    });
                    builder.Show();
                }
                else
                {
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
        }

        /// <summary>
        /// Registers the school prefilled in txtUseMyLocation, whose URL BindSchoolNames put in the
        /// hint, and opens ActivityNotification for it on success. CheckItemClick blocks a second
        /// request until this one ends.
        /// </summary>
        private void Go()
        {
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;

                try
                {
                    refresher.Refreshing = false;

                    _progressDialog.Show();

                    new Thread(() =>
                    {
                        int i = 0;
                        // IsNotification 0 and Active 1 are sent, so this school becomes the
                        // device's only active one.
                        i = InsertMobUserNotification(_DeviceId, txtUseMyLocation.Hint, 0, 1);

                        RunOnUiThread(() =>
                        {
                            if (i > 0)
                            {
                                var intent1 = new Intent(this, typeof(ActivityNotification));
                                intent1.PutExtra("MyData", txtUseMyLocation.Hint);
                                StartActivity(intent1);
                                CheckItemClick = 0;
                            }
                            else if (i == -1)
                            {
                                CheckItemClick = 0;
                                var builder = new AlertDialog.Builder(this);
                                builder.SetTitle("Error");
                                builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                builder.SetCancelable(false);
                                builder.SetNegativeButton("OK", (object x, DialogClickEventArgs e) =>
                                {
                                });
                                builder.Show();
                            }
                            else
                            {
                                CheckItemClick = 0;

                                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                            }

                            // Applied after every outcome, including failures where no activity
                            // was started.
                            OverridePendingTransition(Resource.Animation.pull_in_left,
                                              Resource.Animation.push_out_right);

                            _progressDialog.Hide();
                        });
                    }).Start();
                }
                catch (Exception ex1)
                {
                    _progressDialog.Hide();
                    CheckItemClick = 0;
                    if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                    {
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", (object x, DialogClickEventArgs e) =>
                        {
                        });
                        builder.Show();
                    }
                    else
                    {
                        Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }

                }

            }
        }

        /// <summary>
        /// Registers a tapped school: highlights the row, posts the registration on a worker thread
        /// and, on success, downloads that school's categories and opens ActivityNotification. On
        /// failure the highlight is removed and an error is shown; CheckItemClick blocks a second
        /// tap while a request runs.
        /// </summary>
        private void SelectSchool(TextView tv1)
        {
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;

                try
                {
                    tv1.SetTypeface(null, TypefaceStyle.Bold);
                    tv1.SetTextColor(Resources.GetColor(Resource.Color.school_color2));

                    // Stored in a field so the worker thread reads the URL without touching the
                    // view.
                    SelectedSchoolUrl = tv1.ContentDescription;

					refresher.Refreshing = false;

                    _progressDialog.Show();

                    new Thread(() =>
                    {
                        int i = 0;
                        i = InsertMobUserNotification(_DeviceId, SelectedSchoolUrl, 0, 1);

                        RunOnUiThread(() =>
                        {
                            if (i > 0)
                            {
                                lstCategories = new List<string>();
                                // The category URL is the school URL with the settings suffix
                                // appended; the download refreshes tbl_Category and the category
                                // rows in the background while the next screen opens.
                                lstCategories = SaveCategiesLocal(SelectedSchoolUrl + _SH101Settings.SchoolCategaryUrl);

                                var intent1 = new Intent(this, typeof(ActivityNotification));
                                intent1.PutExtra("MyData", SelectedSchoolUrl);
                                StartActivity(intent1);
                                CheckItemClick = 0;
                            }
                            else if (i == -1)
                            {
                                CheckItemClick = 0;

                                tv1.SetTypeface(null, TypefaceStyle.Normal);
                                tv1.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey_dark));

                                var builder = new AlertDialog.Builder(this);
                                builder.SetTitle("Error");
                                builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                builder.SetCancelable(false);
                                builder.SetNegativeButton("OK", (object x, DialogClickEventArgs e) =>
                                {
                                });
                                builder.Show();
                            }
                            else
                            {
                                CheckItemClick = 0;
                                tv1.SetTypeface(null, TypefaceStyle.Normal);
                                tv1.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey_dark));

                                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                            }

                            OverridePendingTransition(Resource.Animation.pull_in_left,
                                                  Resource.Animation.push_out_right);

                            _progressDialog.Hide();
                        });
                    }).Start();
                }
                catch (Exception ex1)
                {
                    _progressDialog.Hide();
                    CheckItemClick = 0;
                    tv1.SetTypeface(null, TypefaceStyle.Normal);
                    tv1.SetTextColor(Resources.GetColor(Resource.Color.text_color_grey_dark));
                    if (ex1.Message == "Error: ConnectFailure (Network is unreachable)")
                    {
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                        {
                        });
                        builder.Show();
                    }
                    else
                    {
                        Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }

                }
            }
        }

        public async void GetLocationCooredinates()
        {
            string strLocationCoordinates = "";

            IGeolocator locator = CrossGeolocator.Current;
            locator.DesiredAccuracy = 100;

            Position position = await locator.GetPositionAsync();

            if (position.Latitude != 0 && position.Longitude != 0) strLocationCoordinates = position.Latitude.ToString() + "," + position.Longitude.ToString();
        }

        /// <summary>
        /// Takes one position fix, stores it as "latitude,longitude" and, on the first run for this
        /// instance, looks up nearby schools on a worker thread, then shows the address and the
        /// list. A zero latitude or longitude counts as no fix and shows Location not found. A
        /// network-unreachable error shows the no-internet dialog; any other error moves to the
        /// school search screen once.
        /// </summary>
        public async void UpdateUI()
        {
            try
            {
                LocationCoordinates = "";

                IGeolocator locator = CrossGeolocator.Current;
                // DesiredAccuracy is given in metres.
                locator.DesiredAccuracy = 100;

                Position position = await locator.GetPositionAsync();

                // A fix at 12.5 and 3.25 gives "12.5,3.25"; a zero in either coordinate leaves the
                // string empty.
                if (position.Latitude != 0 && position.Longitude != 0)
                {
                    LocationCoordinates = position.Latitude.ToString() + "," + position.Longitude.ToString();
                }

                if (SchoolListShown == 0)
                {
                    if (LocationCoordinates != "")
                    {
                        _progressDialog.SetCancelable(false);
                        refresher.Refreshing = true;
                        new Thread(() =>
                        {
                            List<string> _strAddressAndSchools = new List<string>();
                            bool _check = false;
                            // The lookup runs only when the settings check returns true; otherwise
                            // the list stays empty and nothing is shown.
                            _check = _SH101Settings.isCheck();
                            if (_check)
                            {
                                // Reverse-geocoding request to the geocoder of the settings for
                                // the current coordinates.
                                string addressUrl = _SH101Settings.GeocodeUrl + LocationCoordinates + "&key=YOUR_GOOGLE_MAPS_API_KEY";

                                _strAddressAndSchools = GetSchools(addressUrl);
                            }
                            RunOnUiThread(() =>
                            {
                                // With just the address the label updates and no school table is
                                // built; with both entries the table is filled as well.
                                if (_strAddressAndSchools != null && _strAddressAndSchools.Count > 0)
                                {
                                    lblUseMyLocation.TextSize = 16;
                                    lblUseMyLocation.Text = _strAddressAndSchools[0];
                                    if (_strAddressAndSchools.Count > 1)
                                    {
                                        BindSchoolNames(_strAddressAndSchools[1]);
                                    }
                                }

                                refresher.Refreshing = false;
                            });
                        }).Start();
                    }
                    else
                    {
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Alert");
                        builder.SetMessage("Location not found");
                        builder.SetCancelable(false);
                        builder.SetPositiveButton("Try again", (e, i) =>
                        {
                            // Starts a new MainActivity on top of this one.
                            StartActivity(typeof(MainActivity));
                        });
                        builder.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == "Error: ConnectFailure (Network is unreachable)")
                {
                    var builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                    builder.SetCancelable(false);
                    builder.SetNegativeButton("OK", (object x, DialogClickEventArgs i) =>
                    {
                    });
                    builder.Show();
                }
                else
                {
                    refresher.Refreshing = false;

                    moveToNextActivity();
                }
            }
        }

        /// <summary>
        /// Opens ActivitySearchSchoolTry at most once per instance and clears the chosen school.
        /// </summary>
        public async void moveToNextActivity()
        {
            if (goToNextActivityWhileError)
            {
                goToNextActivityWhileError = false;
                SchoolUrl = "";
                StartActivity(typeof(ActivitySearchSchoolTry));
                OverridePendingTransition(Resource.Animation.pull_in_left,
                                          Resource.Animation.push_out_right);
            }
        }
        #endregion methods

    #region overriden methods
        /// <summary>
        /// Starts the location lookup on each resume until a fix has been stored: UpdateUI directly
        /// if a provider is on, otherwise GetLocation, which shows the enable-location prompt.
        /// Coming back from the location settings screen lands here again.
        /// </summary>
        protected override void OnResume()
        {
            if (LocationCoordinates == "")
            {
                if (isLocationServiceEnabled())
                {
                    UpdateUI();
                }
                else
                {
                    GetLocation();
                }
            }

            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }
        #endregion overriden methods
    }
}
