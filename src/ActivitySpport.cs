/*
 * Drives a screen whose side drawer holds a home link, a settings section, the user's saved
 * favorites and a list of content categories, each of which opens ActivityWebView or another
 * activity. OnCreate reads the school URL and display extras and overrides the text size from the
 * local SQLite profile. It then loads categories on a worker thread, from tbl_Category or by
 * downloading and caching them, and hands them to ExpandableListBind on the UI thread, which wires
 * every drawer view. Actions that change data (text size, deleting a favorite, reset) call a
 * server endpoint first and write locally only after a usable reply, and they map network failures
 * to -1 so the UI can show a no-internet dialog. A SchoolUrl of "" or "Data not available" means
 * no school is chosen, and most navigation refuses to proceed in that state.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Infteh;
using Java.IO;
using Org.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Threading;
using AlertDialog = Android.App.AlertDialog;

namespace SOLRANOR
{
    [Activity(MainLauncher = false, Icon = "@drawable/Icon", NoHistory = false, Theme = "@style/MyTheme",
          ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class ActivitySpport : AppCompatActivity
    {
        private int previousGroup = -1;
		 SH101Settings _SH101Settings = new SH101Settings();
        /// <summary>
        /// File name of the SQLite database; OnCreate joins it with the MyDocuments folder to build
        /// dbPath, which every query and ResetMobUser's file delete use.
        /// </summary>
        private static string db_file = "db_dalleno.db";
        /// <summary>
        /// Base address of the selected school. OnCreate sets it from the "MyData" extra, using
        /// "Data not available" when the extra is missing, and ResetMobUser clears it to "" once a
        /// reset succeeds; both values are treated as "no school chosen".
        /// </summary>
        private string SchoolUrl = "";
        /// <summary>
        /// Text-size offset kept as a string from "-2" to "4" so it can be matched against the seek
        /// bar's entry list and passed as an intent extra unchanged.
        /// </summary>
        private string DisplayTextSize = "0";
        /// <summary>
        /// Passed through to ActivityWebView as an extra and converted with Convert.ToInt32 when
        /// the profile is saved, so it must hold an integer string; "0" is the default when the
        /// extra is absent.
        /// </summary>
        private string IsAutoRefresh = "0";
        ExpandableListAdapter listAdapter;
        ExpandableListView expListView;
        List<string> listDataHeader;
        Dictionary<string, List<string>> listDataChild;
        LinearLayout ll;
        LinearLayout llLoader;
        LinearLayout llNavigationPanel;
        ImageView imgClientPortalLogo;
        ProgressDialog _progressDialog;
		/// <summary>
		/// Static, so every instance and worker thread of this activity shares the one identifier
		/// read from preferences; it keys both the server calls and the local profile and favorites
		/// rows.
		/// </summary>
		public static string _DeviceId;
        string dbPath;
        /// <summary>
        /// Static so that code outside this instance can reach the same swipe view;
        /// SaveCategiesLocal also switches its spinner off when caching finishes.
        /// </summary>
        public static SwipeRefreshLayout refresher;
        int MobUserNotification_ID = 0;
        /// <summary>
        /// The seven text-size values, in seek-bar order, built in ExpandableListBind; a seek bar
        /// position is an index into this list.
        /// </summary>
        List<string> list;
        ComboSeekBar seekBarTextSize;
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
        /// These arrows and the three child rows below are assigned only in ExpandableListBind, so
        /// they stay null until the category load has finished and the drawer has been bound.
        /// </summary>
        ImageView arrowImageView1;
        ImageView arrowImageView2;
        ImageView arrowImageView3;
        TableRow trNavigationListChildsSettings;
        TableRow trNavigationListChildsFavorites;
        TableRow trNavigationListChildsCategories;
        List<TextView> TextViewsList = new List<TextView>();

        /// <summary>
        /// Builds the screen in two phases: synchronous setup of the toolbar, dialogs and stored
        /// settings, then a worker thread that fetches categories and posts the drawer bind back to
        /// the UI thread.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.Layout_Main);
            refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout1);
            // One shared, non-cancelable "Please wait" dialog; each background action shows it
            // before starting its thread and hides it from the UI-thread callback.
            _progressDialog = new ProgressDialog(this) { Indeterminate = true };
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);

            // Default Values

            TextSizesHolder();
            // Intent values come first, with "0" as the fallback; a stored profile row found below
            // replaces the text size.
            DisplayTextSize = Intent.GetStringExtra("DisplayTextSize") ?? "0";
            IsAutoRefresh = Intent.GetStringExtra("IsAutoRefresh") ?? "0";
            // "Data not available" is the sentinel for a missing extra and is checked for
            // everywhere SchoolUrl is used.
            SchoolUrl = Intent.GetStringExtra("MyData") ?? "Data not available";

            imgClientPortalLogo = FindViewById<ImageView>(Resource.Id.imgClientPortalLogo);

         
            Context applicationContext = global::Android.App.Application.Context;
            var prefs = PreferenceManager.GetDefaultSharedPreferences(applicationContext);
            // "0" is returned when the preference was never written, and that value is then used
            // as the device key for all queries below.
            _DeviceId = prefs.GetString("Device_Unique_Id", "0");
            // The database lives in the app's personal documents folder; ResetMobUser deletes this
            // same path.
            dbPath = System.IO.Path.Combine(
             System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), db_file);
            // GetFontSizeRecord returns null on any query error, hence the null check; with a row
            // present the saved size replaces the intent value.
            DataSet fontSizeRecord = GetFontSizeRecord(_DeviceId);
            if (fontSizeRecord != null && fontSizeRecord.Tables[0].Rows.Count > 0)
            {
                DisplayTextSize = fontSizeRecord.Tables[0].Rows[0]["DisplayTextSize"].ToString();
            }

			//Adjusting Display 

			llNavigationPanel = FindViewById<LinearLayout>(Resource.Id.llNavigationPanel);
            // The handler is empty, but attaching a click listener makes the panel clickable, so
            // taps on it are consumed instead of reaching views behind it.
            llNavigationPanel.Click += LlNavigationPanel_Click;
            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            // The drawer panel starts hidden; the toolbar home button and LlLoader_Click toggle it
            // together with the llLoader overlay.
            ll.Visibility = Android.Views.ViewStates.Gone;
            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            llLoader.Click += LlLoader_Click;
            
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // The swipe gesture is disabled; the layout is used only to show the loading spinner
            // while Refreshing is true.
            refresher.Enabled = false;
            refresher.SetColorScheme(
                      Resource.Color.Color1, Resource.Color.Color2,
                      Resource.Color.Color3, Resource.Color.Color4);

            toolbar.InflateMenu(Resource.Menu.menu_refresh);

            List<string> lstCategories = new List<string>();

            // The spinner is switched off inside the UI-thread callback after the bind, and also
            // by SaveCategiesLocal when it downloads.
            refresher.Refreshing = true;
            // The category fetch may block on local SQLite or on a download (SaveCategiesLocal
            // waits for a UI-thread step), so it must run off the UI thread.
            new Thread(new ThreadStart(delegate
            {

                // With no school chosen, lstCategories stays empty and
                // ExpandableListDataCategories shows a single "Empty" row.
                if (SchoolUrl != "" && SchoolUrl != "Data not available")
                {


                    if(SchoolUrl != "Data not available")
                    {
                        lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                    }
                   
                }

                // View creation has to happen on the UI thread; ExpandableListBind runs there
                // exactly once per OnCreate.
                RunOnUiThread(() =>
                {
                    ExpandableListBind(lstCategories);
                    refresher.Refreshing = false;

                });



            })).Start();

        }

        /// <summary>
        /// Tapping the dimmed overlay closes the drawer, giving the same result as
        /// HideNavigationDrawer.
        /// </summary>
        private void LlLoader_Click(object sender, EventArgs e)
        {
            ll.Visibility = Android.Views.ViewStates.Gone;
            llLoader.Visibility = Android.Views.ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }
        // Menu 
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Inflates drawer_menu into the options menu; handling of the home button is in
            // OnOptionsItemSelected.
            this.MenuInflater.Inflate(Resource.Menu.drawer_menu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// The home button toggles the drawer, and every other item falls through to the base
        /// handler.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                // The arrows are assigned only in ExpandableListBind, so a tap before the
                // categories have loaded is consumed without opening the drawer.
                if (arrowImageView1 == null)
                {
                    return true;
                }

                // Every opening or closing starts with all three sections collapsed and their
                // arrows pointing right.
                arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);
                trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
           

                // The overlay and the panel change visibility together, and the home icon becomes
                // a back arrow while the drawer is open and returns to the menu icon when it
                // closes.
                if (ll.Visibility == Android.Views.ViewStates.Gone)
                    {
                        llLoader.Visibility = Android.Views.ViewStates.Visible;
                        ll.Visibility = Android.Views.ViewStates.Visible;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_ab_back_holo_wht);
                    }
                    else
                    {
                        llLoader.Visibility = Android.Views.ViewStates.Gone;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
                        ll.Visibility = Android.Views.ViewStates.Gone;
                    }
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// Closes the drawer from code; used before showing alerts so the dialog is not covered by
        /// the open panel.
        /// </summary>
        public void HideNavigationDrawer()
        {
            ll.Visibility = Android.Views.ViewStates.Gone;
            llLoader.Visibility = Android.Views.ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.menu);
        }
        private void LlNavigationPanel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Back does not finish the screen directly: it asks for confirmation, and on OK
        /// FinishAffinity finishes this activity and the activities below it in the task that share
        /// its affinity.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Are you sure you want to exit?");
                builder.SetCancelable(false);
                // OK closes the app's stack; Cancel only dismisses the dialog.
                builder.SetPositiveButton("OK", delegate
                {
                    FinishAffinity();
                });
                builder.SetNegativeButton("Cancel", delegate
                {
                    return;
                });
                builder.Show();
            }
            catch (Exception ex)
            {
                Android.Widget.Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Opens the school's main page in ActivityWebView, or sends the user back to
        /// ActivitySplash to choose a school first.
        /// </summary>
        private void TrNavigationListHome_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            { 

            // The same URL goes into both "SchoolUrlData" and "MyData", so the web view receives
            // the school root as its page address.
            string Newurl = SchoolUrl;

                var intent = new Intent(this, typeof(ActivityWebView));
                intent.PutExtra("DisplayTextSize", DisplayTextSize);
                intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                intent.PutExtra("SchoolUrlData", Newurl);
                intent.PutExtra("MyData", Newurl);
                // "0" is the category id for the home page, the same value category clicks fall
                // back to when a row id is 0.
                string CategoryId = "0";

     

                intent.PutExtra("CategoryId", CategoryId);
                this.StartActivity(intent);

            }
            else
            {
                // The drawer is closed before the alert so the dialog is shown over the plain
                // screen.
                HideNavigationDrawer();
                AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                // Choosing OK leaves this screen for the splash screen, where a school can be
                // selected.
                builder.SetPositiveButton("OK", delegate
                {
                    Finish();
                    StartActivity(typeof(ActivitySplash));
                    
                });
                builder.Show();
            }
            // Runs on both paths, so the slide animation is requested even when only the alert was
            // shown.
            this.OverridePendingTransition(Resource.Animation.frombottom, Resource.Animation.tobottom);
        }

        /// <summary>
        /// Saves the text size and auto-refresh flag to the server, then mirrors them into
        /// tbl_MobUserProfile. It returns 1 when both steps succeed, -1 on a connect, timeout or
        /// name-resolution failure, and 0 for any other failure, an empty reply or a reply of "0".
        /// Example: a server reply of "1" followed by a successful upsert returns 1; no network
        /// returns -1.
        /// </summary>
        public int InsertMobUserProfile(string IMEI, int DisplayTextSize, int IsAutoRefresh)
		{
			int Status = 0;
			string responseForSaveLocal = "";
			using (var webClient = new SH101Settings.WebClientWithTimeout2())
			{
				try
				{
					// Values are concatenated into the query string without escaping, so this
					// relies on IMEI being URL-safe; the two integers always are.
					string url = _SH101Settings.InsertUserProfileUrl + "?IMEI=" + IMEI + "&DisplayTextSize=" + DisplayTextSize + "&IsAutoRefresh=" + IsAutoRefresh + "&AppID=" +_SH101Settings.AppId;
                    // A POST with an empty body; the whole outcome is carried by the reply text.
                    responseForSaveLocal = webClient.UploadString(url, "POST", "");
					if (responseForSaveLocal == "" || responseForSaveLocal == "0")
					{

					}

				}
				catch (WebException ex)
				{
					// Three network failure kinds are turned into marker strings so the check
					// after the using block can tell "no connection" (-1) apart from other errors
					// (0).
					if (ex.Status.ToString() == "ConnectFailure")
					{
						responseForSaveLocal = "ConnectFailure";
					}
					else if (ex.Status.ToString() == "Timeout")
					{
						responseForSaveLocal = "Timeout";
					}
					else if (ex.Status.ToString() == "NameResolutionFailure")
					{
						responseForSaveLocal = "NameResolutionFailure";
					}
					else
					{
						responseForSaveLocal = "";
					}

				}
				catch (Exception ex)
				{
					responseForSaveLocal = "";

                    }
			}
			// Only a real, non-"0" reply that is not one of the failure markers leads to the local
			// write.
			if (responseForSaveLocal != "" && responseForSaveLocal != "0" && responseForSaveLocal != "ConnectFailure" && responseForSaveLocal != "Timeout" && responseForSaveLocal != "NameResolutionFailure")
			{
				Mono.Data.Sqlite.SqliteConnection dbconn = null;
				try
				{
					dbconn = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
					dbconn.Open();
					// Upsert in two statements: the INSERT adds a row only when none exists for
					// this IMEI, and the UPDATE then sets the values, so the table keeps one row
					// per device holding the latest settings.
					string sql = "INSERT OR IGNORE INTO tbl_MobUserProfile (IMEI,DisplayTextSize,IsAutoRefresh) select @IMEI, @DisplayTextSize, @IsAutoRefresh WHERE NOT EXISTS (SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI); Update tbl_MobUserProfile SET DisplayTextSize = @DisplayTextSize,IsAutoRefresh = @IsAutoRefresh WHERE IMEI = @IMEI";
	
					Mono.Data.Sqlite.SqliteCommand cmd = new Mono.Data.Sqlite.SqliteCommand(dbconn);
					cmd.CommandText = sql;
					cmd.Parameters.AddWithValue("@IMEI", IMEI);
					cmd.Parameters.AddWithValue("@DisplayTextSize", DisplayTextSize);
					cmd.Parameters.AddWithValue("@IsAutoRefresh", IsAutoRefresh);
					Status = cmd.ExecuteNonQuery();
					dbconn.Close();
					// Any positive affected-row count becomes 1, so callers only compare against
					// 1, -1 and 0.
					if (Status > 0) { Status = 1; }

				}
				catch (Exception ex)
				{
					Status = 0;
					if (dbconn != null)
					{
						if (dbconn.State != ConnectionState.Closed)
						{
							dbconn.Close();
						}
					}
				}

			}
			else if (responseForSaveLocal != "" && responseForSaveLocal != "0")
			{
				// Reached only for the three network markers, which are non-empty and not "0".
				Status = -1;
			}
			else
			{
                // Covers an empty reply, a reply of "0" and any exception other than the three
                // network cases.
                Status = 0;
			}
			return Status;
		}
        /// <summary>
        /// Saves a new text size when the user moves the seek bar; if the save fails, the bar snaps
        /// back to the last saved value.
        /// </summary>
        private void SeekBarTextSize_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            // Progress changes made in code, such as the snap-back below or the initial position,
            // are ignored, so they never start another save.
            if (!e.FromUser)
            {
                return;
            }
            // The dialog is shown on the UI thread before the network call and hidden in the
            // callback on every outcome.
            _progressDialog.Show();
            new Thread(new ThreadStart(delegate
            {
              
                // Maps seek bar positions 0 to 6 onto the same -2 to 4 range held in list, i.e.
                // position minus 2; for example position 3 gives 1 and position 0 gives -2.
                int ProgressValue = 0;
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

                // InsertMobUserProfile makes a network call, so it runs here on the worker thread
                // and not on the UI thread.
                int i = 0;
                i = InsertMobUserProfile(_DeviceId, ProgressValue, Convert.ToInt32(IsAutoRefresh));
                RunOnUiThread(() =>
                {
                    // DisplayTextSize changes only after the server and the local write both
                    // succeed, so the snap-back below always returns to the last saved value.
                    if (i == 1)
                    {
                        DisplayTextSize = Convert.ToString(ProgressValue);
                    }
                    else if (i == -1)
					{
                        // FindIndex turns the stored string back into a bar position, for example
                        // "1" becomes index 3; a failure caused by no connection also gets an
                        // explanatory dialog.
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                        AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                        builder.SetTitle("Error");
                        builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        builder.SetCancelable(false);
                        builder.SetNegativeButton("OK", delegate
                        {
                            return;
                        });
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
        /// Highlights the row, then replaces this screen with ActivityAbout, passing the school URL
        /// along.
        /// </summary>
        private void LblListItemAbout_Click(object sender, EventArgs e)
        {
            rlListItemAbout.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            lblListItemAbout.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            var intent = new Intent(this, typeof(ActivityAbout));
            intent.PutExtra("MyData", SchoolUrl);
            // NewTask is set because the activity is started from the application context, which
            // Android requires for starts outside an activity context.
            intent.SetFlags(ActivityFlags.NewTask);
            // This screen is finished before the next one starts, so back from About does not
            // return here.
            this.Finish();
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Opens the system share chooser with the app's sharing title as subject and its link as
        /// text.
        /// </summary>
        private void LblListItemShareThisApp_Click(object sender, EventArgs e)
        {
            lblListItemShareThisApp.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            rlListItemShareThisApp.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            // The short sleep on a worker thread lets the highlight colour be drawn before the
            // chooser opens on the UI thread.
            new Thread(new ThreadStart(delegate
            {
                Thread.Sleep(100);
                RunOnUiThread(() =>
                {
                    string shareContent = "";
                    shareContent = _SH101Settings.AppSharingTitle;
                    Intent sharingIntent = new Intent(Android.Content.Intent.ActionSend);
                    sharingIntent.SetType("text/plain");
                    string shareBody = _SH101Settings.AppSharingLink;
                    sharingIntent.PutExtra(Android.Content.Intent.ExtraSubject, shareContent);
                    sharingIntent.PutExtra(Android.Content.Intent.ExtraText, shareBody);
                    var intent = Android.Content.Intent.CreateChooser(sharingIntent, "Share via");
                    intent.SetFlags(ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(intent);
                    // The row's background is then set to sndsettinglistbackrev once the chooser
                    // has been launched.
                    _progressDialog.Hide();
                    lblListItemShareThisApp.SetBackgroundResource(Resource.Color.sndsettinglistbackrev);
                    rlListItemShareThisApp.SetBackgroundResource(Resource.Color.sndsettinglistbackrev);
                });
            })).Start();
        }

        /// <summary>
        /// Opens ActivityNotification for the selected school, or, with no school chosen, shows an
        /// alert and restores the row colour when it is dismissed.
        /// </summary>
        private void LblListItemEditNotification_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {

                rlListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                var intent = new Intent(this, typeof(ActivityNotification));
                intent.PutExtra("MyData", SchoolUrl);
                intent.SetFlags(ActivityFlags.NewTask);
                this.Finish();
                Android.App.Application.Context.StartActivity(intent);


            }
            else
            {
               
                // The highlight stays on while the alert is up and is cleared in the OK handler.
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                // OK only resets the background; the user stays on this screen.
                builder.SetPositiveButton("OK", delegate
                {
                    rlListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistback);
                    lblListItemEditNotification.SetBackgroundResource(Resource.Color.sndsettinglistback);
                });
                builder.Show();
            }
        }

        /// <summary>
        /// Restarts this same activity with only "MyData", so DisplayTextSize and IsAutoRefresh
        /// fall back to "0" in OnCreate, and DisplayTextSize is then reloaded from the stored
        /// profile.
        /// </summary>
        private void LblListItemSupport_Click(object sender, EventArgs e)
        {
            rlListItemSupport.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            lblListItemSupport.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
            // Finishing before starting makes the new instance replace the current one instead of
            // stacking on top of it.
            var intent = new Intent(this, typeof(ActivitySpport));
            intent.PutExtra("MyData", SchoolUrl);
            intent.SetFlags(ActivityFlags.NewTask);
            this.Finish();
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Deletes the app's on-disk cache folders and the web view's cache, local storage and
        /// databases; ResetMobUser calls it after a successful reset.
        /// </summary>
        public void trimCache(Context context)
        {
            try
            {
                
                // FilesDir's parent is the app's private data folder, so these paths point at
                // folders next to "files".
                string dir = this.FilesDir.Parent + "/cache";
                File Cachedir = new File(dir);
                if (Cachedir != null && Cachedir.IsDirectory)
                {
                    deleteDir(Cachedir);
                }

                // Each folder is removed only if it exists and is a directory; a missing folder is
                // skipped without error.
                string dir2 = this.FilesDir.Parent + "/app_webview/Cache";
                File Cachedir2 = new File(dir2);
                string dir3 = this.FilesDir.Parent + "/app_webview/Local Storage";
                File Cachedir3 = new File(dir3);
                if (Cachedir2 != null && Cachedir2.IsDirectory)
                {
                    deleteDir(Cachedir2);
                    
                }
                if (Cachedir3 != null && Cachedir3.IsDirectory)
                {
                    deleteDir(Cachedir3);
                }
                // DeleteDatabase is called for both web view database names.
                context.DeleteDatabase("webview.db");
                context.DeleteDatabase("webviewCache.db");

            }
            catch (Exception ex)
            {
                Android.Widget.Toast.MakeText(this, "Error : Data & catch are not cleared", ToastLength.Short).Show();
            }
        }
        /// <summary>
        /// Deletes a file, or a folder with all its contents, depth first; it returns false and
        /// stops at the first entry that cannot be deleted, leaving the rest in place.
        /// </summary>
        public bool deleteDir(File dir)
        {
            if (dir != null && dir.IsDirectory)
            {
                // Children are removed first because a folder can only be deleted once it is
                // empty.
                String[] children = dir.List();

                for (int i = 0; i < children.Length; i++)
                {
                    // Each child is handled by the same method, so nested folders are emptied at
                    // any depth.
                    bool success = deleteDir(new File(dir, children[i]));
                    if (!success)
                    {
                        return false;
                    }
                }

            }

            // For a plain file this is the only step; for a folder it runs after all children are
            // gone.
            return dir.Delete();
        }

        /// <summary>
        /// Asks the server to reset this device's data, then wipes local state. It returns 1 when
        /// the database file is gone afterwards, -1 on the three network failure kinds, and 0
        /// otherwise, including when the file still exists after the delete.
        /// </summary>
        public int ResetMobUser(string DeviceId)
        {
            int Status = 0;
            string responseForSaveLocal = "";
            using (var webClient = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    // The device id goes into the query string unescaped, the same way as in
                    // InsertMobUserProfile.
                    string url = _SH101Settings.ResetMobUser + "?IMEI=" + DeviceId + "&AppID=" +_SH101Settings.AppId;
                    responseForSaveLocal = webClient.UploadString(url, "POST", "");
                    if (responseForSaveLocal == "" || responseForSaveLocal == "0")
                    {

                    }

                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        responseForSaveLocal = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        responseForSaveLocal = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        responseForSaveLocal = "NameResolutionFailure";
                    }
                    else
                    {
                        responseForSaveLocal = "";
                    }

                }
                catch (Exception ex)
                {
                    responseForSaveLocal = "";

                }
            }
            // Local data is removed only after a usable server reply, so a failed request never
            // leaves the device wiped while the server still holds the old data.
            if (responseForSaveLocal != "" && responseForSaveLocal != "0" && responseForSaveLocal != "ConnectFailure" && responseForSaveLocal != "Timeout" && responseForSaveLocal != "NameResolutionFailure")
            {
                // The whole database file goes, so favorites, profile and cached categories are
                // all lost; later queries hit a missing database and the readers return null.
                System.IO.File.Delete(dbPath);
                // The existence check confirms the delete actually took effect before reporting
                // success.
                if (System.IO.File.Exists(dbPath))
                {
                    Status = 0;
                }
                else
                {
					// Clearing SchoolUrl puts this screen into the "no school chosen" state until
					// the splash screen restarts the flow.
					SchoolUrl = "";
					Status = 1;
                    string targetPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "client_logo.png");
                    bool exists = System.IO.File.Exists(targetPath);
                    if (exists)
                    {
                        System.IO.File.Delete(targetPath);
                    }
                    // The cached logo and web view data are removed only after the database delete
                    // has been confirmed.
                    this.trimCache(this);
                }


            }
            else if (responseForSaveLocal != "" && responseForSaveLocal != "0")
            {
                // Only the three network markers reach here, because empty and "0" replies are
                // excluded.
                Status = -1;
            }
            else
            {
                Status = 0;
            }
            return Status;
        }
        /// <summary>
        /// Confirms, then runs ResetMobUser on a worker thread and restarts at ActivitySplash on
        /// success; the row highlight is reset on every other outcome.
        /// </summary>
        private void LblListItemResetSettings_Click(object sender, EventArgs e)
        {
            // The drawer is closed first so that both the confirmation and the result dialogs show
            // over the plain screen.
            HideNavigationDrawer();
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                try
                {
                    AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                    builder.SetTitle("Alert");
                    builder.SetMessage("Are you sure you want to reset all settings and remove all favorites?");
                    builder.SetCancelable(false);
                    // The progress dialog is shown on the UI thread in the OK handler, before the
                    // worker thread starts.
                    builder.SetPositiveButton("OK", delegate
                    {
                        _progressDialog.Show();
                        // ResetMobUser makes a network call and deletes files, so it runs off the
                        // UI thread.
                        new Thread(new ThreadStart(delegate
                        {

                            int i = 0;

                            i = ResetMobUser(_DeviceId);

                            RunOnUiThread(() =>
                            {
                                _progressDialog.Hide();

                                // Any positive status counts as success; ResetMobUser returns 1
                                // only after the database file has been confirmed gone.
                                if (i > 0)
                                {
                                    AlertDialog.Builder builder1 = new Android.App.AlertDialog.Builder(this);
                                    builder1.SetTitle("Reset Complete");
                                    builder1.SetCancelable(false);
                                    builder1.SetPositiveButton("OK", delegate
                                    {
                                        try
                                        {

                                            // After a reset the app restarts at the splash screen,
                                            // because SchoolUrl and all local data are now empty.
                                            var intent = new Intent(this, typeof(ActivitySplash));
                                            intent.SetFlags(ActivityFlags.NewTask);
                                            this.Finish();
                                            Android.App.Application.Context.StartActivity(intent);
                                        }
                                        catch (Exception ex)
                                        {
                                            rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                            lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                            Android.Widget.Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                        }
                                    });
                                    builder1.Show();
                                }
                                else if (i == -1)
                                {
                                    // No connection: the row colour is reset and the user is told
                                    // to turn on wifi or mobile data.
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                    AlertDialog.Builder builder2 = new Android.App.AlertDialog.Builder(this);
                                    builder2.SetTitle("Error");
                                    builder2.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                    builder2.SetCancelable(false);
                                    builder2.SetNegativeButton("OK", delegate
                                    {
                                        return;
                                    });
                                    builder2.Show();
                                }
                                else
                                {
                                    // Status 0 covers server refusals and a database file that
                                    // survived the delete.
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                                    Android.Widget.Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                }
                            });



                        })).Start();

                    });
                    // Cancel only restores the row colour; nothing is sent or deleted.
                    builder.SetNegativeButton("Cancel", delegate
                    {
                        rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                        lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);

                    });
                    builder.Show();
                }
                catch(Exception ex)
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                    Android.Widget.Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }

            }
            else
            {
                // The no-school branch highlights the row and restores it when the alert is
                // dismissed, the same way as Edit Notifications.
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                builder.SetTitle("Alert");
                builder.SetMessage("Select school first");
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", delegate
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.sndsettinglistback);
                });
                builder.Show();
            }
        }

        /// <summary>
        /// Wires the whole drawer once the categories are known: click handlers for the home row
        /// and settings items, the text-size seek bar, the favorites and category rows, and the
        /// accordion behaviour of the three section headers.
        /// </summary>
        private void ExpandableListBind(List<string> lstCategories)
        {
            trNavigationListHome = FindViewById<TableRow>(Resource.Id.trNavigationListHome);
            // This handler is attached only here, so the home row does nothing until the category
            // load has finished.
            trNavigationListHome.Click += TrNavigationListHome_Click;

            // ComboSeekBar is looked up from the layout and fed the text-size list below.
            seekBarTextSize = (ComboSeekBar)this.FindViewById(Resource.Id.seekBarTextSize);

            // Setting the values for the list

            list = new List<string>();
            // Seven entries from "-2" to "4", in the same order as the position mapping in
            // SeekBarTextSize_ProgressChanged.
            list.Add("-2");
            list.Add("-1");
            list.Add("0");
            list.Add("1");
            list.Add("2");
            list.Add("3");
            list.Add("4");

            

            // The seek bar is given list as its set of choices, so its positions line up with
            // list's indexes.
            seekBarTextSize.SetAdapter(list);

            seekBarTextSize.SetColor(Color.ParseColor("#28b7ea"));
            seekBarTextSize.SetBackgroundResource(Resource.Color.sndsettinglistback);
            // Places the bar at the current size, for example "0" gives index 2; this runs before
            // the handler is attached, so it never triggers a save.
            seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
            // The handler is attached only after the initial position is set.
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

            // Every arrow starts pointing right, matching the collapsed sections.
            arrowImageView1 = FindViewById<ImageView>(Resource.Id.arrowImageView1);
            arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
            arrowImageView2 = FindViewById<ImageView>(Resource.Id.arrowImageView2);
            arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
            arrowImageView3 = FindViewById<ImageView>(Resource.Id.arrowImageView3);
            arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);

            // The three header rows are kept as locals because only their click handlers use them;
            // the child containers are fields so OnOptionsItemSelected can collapse them.
            TableRow trNavigationListSettings = FindViewById<TableRow>(Resource.Id.trNavigationListSubChildsSettings);
            TableRow trNavigationListFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListSubChildsFavorites);
            TableRow trNavigationListCategories = FindViewById<TableRow>(Resource.Id.trNavigationListSubChildsCategories);
            // These are the containers whose visibility the header clicks and the home button
            // switch.
            trNavigationListChildsSettings = FindViewById<TableRow>(Resource.Id.trNavigationListChildsSettings);
            trNavigationListChildsFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListChildsFavorites);
            trNavigationListChildsCategories = FindViewById<TableRow>(Resource.Id.trNavigationListChildsCategories);

            // preparing list data
            ExpandableListDataFavorites();

            // Builds the category rows from the list fetched in OnCreate; when that list is empty
            // or holds "Empty", a single "Empty" row is shown.
            ExpandableListDataCategories(lstCategories);

            // The three headers form an accordion: opening one hides the other two, tapping an
            // open header closes all three, and only the open section's arrow points down.
            trNavigationListSettings.Click += delegate
            {
                if (trNavigationListChildsSettings.Visibility == Android.Views.ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconDown);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);
                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Visible;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);

                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
                }
            };

            trNavigationListFavorites.Click += delegate
            {
                if (trNavigationListChildsFavorites.Visibility == Android.Views.ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconDown);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);
                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Visible;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);

                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
                }
            };

            trNavigationListCategories.Click += delegate
            {
                if (trNavigationListChildsCategories.Visibility == Android.Views.ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconDown); 
                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Visible;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView2.SetImageResource(Resource.Drawable.ArrowIconRight);
                    arrowImageView3.SetImageResource(Resource.Drawable.ArrowIconRight);

                    trNavigationListChildsSettings.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = Android.Views.ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = Android.Views.ViewStates.Gone;
                }
            };

          

        }

        /// <summary>
        /// Converts density-independent pixels to physical pixels by multiplying by the screen
        /// density; for example 170 dp at density 2.0 is 340 px. Callers round the result with
        /// Convert.ToInt32.
        /// </summary>
        public static float pxFromDp(Context context, float dp)
        {
            return dp * context.Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// Deletes a favorite on the server, then locally for this device and school. It returns
        /// the number of local rows deleted (0 or more), -1 on the three network failure kinds, and
        /// 0 for every other failure.
        /// </summary>
        public int DeleteData(string FavoriteArticleURL, string DeviceId, string SchoolURL)
        {
            int Status = 0;
            string responseForSaveLocal = "";
            using (var webClient = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
			
                    // The article URL is escaped with EscapeDataString because it holds its own
                    // separators; the device id is appended as it stands.
                    string url = _SH101Settings.DeleteUserFavorites + "?IMEI=" + DeviceId + "&FavoriteArticleURL=" + System.Uri.EscapeDataString(FavoriteArticleURL) + "&AppID=" + _SH101Settings.AppId;
                    responseForSaveLocal = webClient.UploadString(url, "POST", "");
                    if (responseForSaveLocal == "" || responseForSaveLocal == "0")
                    {

                    }

                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        responseForSaveLocal = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        responseForSaveLocal = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        responseForSaveLocal = "NameResolutionFailure";
                    }
                    else
                    {
                        responseForSaveLocal = "";
                    }

                }
                catch (Exception ex)
                {
                    responseForSaveLocal = "";

                }
            }
            // The local row is removed only after a usable server reply, so both sides stay in
            // step when the network fails.
            if (responseForSaveLocal != "" && responseForSaveLocal != "0" && responseForSaveLocal != "ConnectFailure" && responseForSaveLocal != "Timeout" && responseForSaveLocal != "NameResolutionFailure")
            {
                Mono.Data.Sqlite.SqliteConnection dbconn = null;
                try
                {
                    dbconn = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
                    dbconn.Open();
                    string sql = "DELETE FROM tbl_MobUserFavorites WHERE FavoriteArticleURL = @FavoriteArticleURL AND IMEI = @IMEI AND SchoolURL = @SchoolURL";

                    Mono.Data.Sqlite.SqliteCommand cmd = new Mono.Data.Sqlite.SqliteCommand(dbconn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    // The raw affected-row count is returned without turning it into 1; the caller
                    // only checks for a value above 0 to rebuild the list.
                    Status = cmd.ExecuteNonQuery();
                    dbconn.Close();
                }
                catch (Exception ex)
                {
                    Status = 0;
                    if (dbconn != null)
                    {
                        if (dbconn.State != ConnectionState.Closed)
                        {
                            dbconn.Close();
                        }
                    }
                }

            }
            else if (responseForSaveLocal != "" && responseForSaveLocal != "0")
            {
                // Reached only for the three network markers.
                Status = -1;
            }
            else
            {
                Status = 0;
            }
            return Status;
        }
        /// <summary>
        /// Upper-cases just the first character and leaves the rest unchanged; for example "news
        /// today" becomes "News today", and null or "" is returned as is.
        /// </summary>
        public string CapitalizeFirstLetter(string s) // METHOD TO CAPITALIZEFIRST LETTER
        {
            if (string.IsNullOrEmpty(s))
                return s;
            else if (s.Length == 1)
                return s.ToUpper();
            else
                return s.Remove(1).ToUpper() + s.Substring(1);
        }

        /// <summary>
        /// Rebuilds the favorites section from tbl_MobUserFavorites for this device and school,
        /// adding a name label and a Delete label to each row; when there are no rows, the query
        /// fails or any step throws, it shows a single "Empty" row instead.
        /// </summary>
        private void ExpandableListDataFavorites()
        {
            TableLayout trTableLayout2 = (TableLayout)this.FindViewById(Resource.Id.trTableLayout2);
            // Clearing first makes the method safe to call again; the delete handler below calls
            // it to refresh the list after a removal.
            trTableLayout2.RemoveAllViews();
            try
            {
                DataSet ds = new DataSet();
                // GetRecord returns null on a query error, which leads to the "Empty" branch
                // further down.
                ds = GetRecord(_DeviceId, SchoolUrl);
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int J = 0; J < ds.Tables[0].Rows.Count; J++)
                        {
                            TableRow trNavigationListSubChildsFavorites = new TableRow(this);
                            trNavigationListSubChildsFavorites.ContentDescription = "trNavigationListSubChildsFavorites";
                            trNavigationListSubChildsFavorites.SetBackgroundResource(Resource.Drawable.nselected);
                            trNavigationListSubChildsFavorites.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 0, Convert.ToInt32(pxFromDp(this, 1)));

                            RelativeLayout rlChildFavorites = new RelativeLayout(this);
                            rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                            TextView tvChildItemFavorites = new TextView(this);
                            tvChildItemFavorites.Gravity = GravityFlags.Left;
                            tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 4)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 170)));
                            // The database id is used as the view id so that the Delete label's
                            // RightOf rule below can refer to this label.
                            tvChildItemFavorites.Id = Convert.ToInt32(ds.Tables[0].Rows[J]["MobUserFavorites_ID"].ToString());
                            tvChildItemFavorites.TextSize = 17f;
                            tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                            // The article URL is stored in ContentDescription, so the row's click
                            // handler reads it from the view instead of the DataSet.
                            tvChildItemFavorites.ContentDescription = ds.Tables[0].Rows[J]["FavoriteArticleURL"].ToString();
                            tvChildItemFavorites.Text = CapitalizeFirstLetter(ds.Tables[0].Rows[J]["FavoriteArticleName"].ToString());
                            rlChildFavorites.AddView(tvChildItemFavorites);

                            TextView tvChildItemDeleteFavorites = new TextView(this);
                            tvChildItemDeleteFavorites.Gravity = GravityFlags.Center;
                            tvChildItemDeleteFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemDeleteFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 70)));
                            tvChildItemDeleteFavorites.TextSize = 17f;
                            tvChildItemDeleteFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                            tvChildItemDeleteFavorites.SetBackgroundColor(Android.Graphics.Color.ParseColor("#ee2f29"));
                            tvChildItemDeleteFavorites.ContentDescription = ds.Tables[0].Rows[J]["FavoriteArticleURL"].ToString();
                            tvChildItemDeleteFavorites.Text = "Delete";
                            rlChildFavorites.AddView(tvChildItemDeleteFavorites);



                            trNavigationListSubChildsFavorites.AddView(rlChildFavorites);

                            // The label already has RelativeLayout parameters because it was added
                            // to rlChildFavorites above, so the cast depends on that AddView
                            // running first.
                            RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)tvChildItemDeleteFavorites.LayoutParameters;
                            lp.AddRule(LayoutRules.RightOf, tvChildItemFavorites.Id);
                            lp.AddRule(LayoutRules.CenterVertical);
                            tvChildItemDeleteFavorites.LayoutParameters = lp;

                            trTableLayout2.AddView(trNavigationListSubChildsFavorites);
                            // Each row's handlers capture the view variables declared inside this
                            // loop iteration, so each row opens or deletes its own article.
                            rlChildFavorites.Click += (object sender, EventArgs e) =>
                            {
                                rlChildFavorites.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                tvChildItemFavorites.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                String url = tvChildItemFavorites.ContentDescription;
                                var intent = new Intent(this, typeof(ActivityWebView));
                                intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                intent.PutExtra("MyData", url);
                                intent.PutExtra("SchoolUrlData", SchoolUrl);
                                intent.SetFlags(ActivityFlags.NewTask);
                                // The current screen is finished and ActivityWebView opens the
                                // favorite, receiving the school URL separately as
                                // "SchoolUrlData".
                                this.Finish();
                                Android.App.Application.Context.StartActivity(intent);
                            };

                            // Deletes on a worker thread because DeleteData calls the server; the
                            // list is rebuilt only when at least one local row was removed.
                            tvChildItemDeleteFavorites.Click += (object sender, EventArgs e) =>
                            {
                                try
                                {

                                    _progressDialog.Show();
                                    new Thread(new ThreadStart(delegate
                                    {

                                        int i = 0;


                                        // The URL is read from the Delete label's
                                        // ContentDescription, which holds the same value as the
                                        // name label's.
                                        i = DeleteData(tvChildItemDeleteFavorites.ContentDescription, _DeviceId,SchoolUrl);

                                        RunOnUiThread(() =>
                                        {
                                            // The rebuild runs on the UI thread inside the
                                            // callback because it creates views.
                                            if (i > 0)
                                            {
                                                ExpandableListDataFavorites();
                                            }
                                            else if (i == -1)
                                            {

                                                AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this);
                                                builder.SetTitle("Error");
                                                builder.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                                builder.SetCancelable(false);
                                                builder.SetNegativeButton("OK", delegate
                                                {
                                                    return;
                                                });
                                                builder.Show();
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
                        // Query succeeded with zero rows: the placeholder is given id 0, empty
                        // content and no click handler.
                        TableRow trNavigationListSubChildsFavorites = new TableRow(this);
                        trNavigationListSubChildsFavorites.ContentDescription = "trNavigationListSubChildsFavorites";
                        trNavigationListSubChildsFavorites.SetBackgroundResource(Resource.Drawable.nselected);
                        trNavigationListSubChildsFavorites.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
                        // Creating a child view holder
                        RelativeLayout rlChildFavorites = new RelativeLayout(this);
                        rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                        TextView tvChildItemFavorites = new TextView(this);
                        tvChildItemFavorites.Gravity = GravityFlags.Left;
                        tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                        tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                        tvChildItemFavorites.Id = 0;
                        tvChildItemFavorites.TextSize = 17f;
                        tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                        tvChildItemFavorites.ContentDescription = "";
                        tvChildItemFavorites.Text = "Empty";
                        rlChildFavorites.AddView(tvChildItemFavorites);

                        trNavigationListSubChildsFavorites.AddView(rlChildFavorites);

                        trTableLayout2.AddView(trNavigationListSubChildsFavorites);
                    }
                }
                else
                {

                    // A null DataSet or one with no tables gets the same placeholder row as an
                    // empty result.
                    TableRow trNavigationListSubChildsFavorites = new TableRow(this);
                    trNavigationListSubChildsFavorites.ContentDescription = "trNavigationListSubChildsFavorites";
                    trNavigationListSubChildsFavorites.SetBackgroundResource(Resource.Drawable.nselected);
                    trNavigationListSubChildsFavorites.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
                    // Creating a child view holder
                    RelativeLayout rlChildFavorites = new RelativeLayout(this);
                    rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                    TextView tvChildItemFavorites = new TextView(this);
                    tvChildItemFavorites.Gravity = GravityFlags.Left;
                    tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                    tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                    tvChildItemFavorites.Id = 0;
                    tvChildItemFavorites.TextSize = 17f;
                    tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                    tvChildItemFavorites.ContentDescription = "";
                    tvChildItemFavorites.Text = "Empty";
                    rlChildFavorites.AddView(tvChildItemFavorites);

                    trNavigationListSubChildsFavorites.AddView(rlChildFavorites);

                    trTableLayout2.AddView(trNavigationListSubChildsFavorites);
                }


            }
            catch (Exception ex)
            {
                // Any exception while building rows also ends in the placeholder, after whatever
                // rows were already added.
                TableRow trNavigationListSubChildsFavorites = new TableRow(this);
                trNavigationListSubChildsFavorites.ContentDescription = "trNavigationListSubChildsFavorites";
                trNavigationListSubChildsFavorites.SetBackgroundResource(Resource.Drawable.nselected);
                trNavigationListSubChildsFavorites.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
                // Creating a child view holder
                RelativeLayout rlChildFavorites = new RelativeLayout(this);
                rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                TextView tvChildItemFavorites = new TextView(this);
                tvChildItemFavorites.Gravity = GravityFlags.Left;
                tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                tvChildItemFavorites.Id = 0;
                tvChildItemFavorites.TextSize = 17f;
                tvChildItemFavorites.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                tvChildItemFavorites.ContentDescription = "";
                tvChildItemFavorites.Text = "Empty";
                rlChildFavorites.AddView(tvChildItemFavorites);

                trNavigationListSubChildsFavorites.AddView(rlChildFavorites);

                trTableLayout2.AddView(trNavigationListSubChildsFavorites);
            }
        }

        /// <summary>
        /// Builds one clickable row per category string of the form "id~name*link"; for example
        /// "7~Sports*L" gives a row with id 7, text "Sports" and link L. Any exception is rethrown.
        /// </summary>
        private void ExpandableListDataCategories(List<string> lstCategories)
        {
            TableLayout trTableLayout3 = (TableLayout)this.FindViewById(Resource.Id.trTableLayout3);

            // Clearing first replaces any rows SaveCategiesLocal may already have added during a
            // download.
            trTableLayout3.RemoveAllViews();
            try
            {

                // SaveCategiesLocal adds "Empty" when the download fails, so that marker, a null
                // list or an empty list all show the placeholder.
                if (lstCategories != null && lstCategories.Count > 0 && !lstCategories.Contains("Empty"))
                {

                    for (var J = 0; J < lstCategories.Count; J++)
                    {
                        TableRow trNavigationListSubChildsCategories = new TableRow(this);
                        trNavigationListSubChildsCategories.ContentDescription = "trNavigationListSubChildCategories";
                        trNavigationListSubChildsCategories.SetBackgroundResource(Resource.Drawable.nselected);
                        trNavigationListSubChildsCategories.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                        RelativeLayout rlChildCategories = new RelativeLayout(this);
                        rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                        TextView tvChildItemCategories = new TextView(this);
                        tvChildItemCategories.Gravity = GravityFlags.Left;
                        tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                        tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                        tvChildItemCategories.TextSize = 17f;
                        tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                        // The part before '~' is the numeric id and must parse, or Convert.ToInt32
                        // throws and the catch below rethrows.
                        string[] CategoryIdUrl = lstCategories[J].Split('~');
                        tvChildItemCategories.Id = Convert.ToInt32(CategoryIdUrl[0].Trim());

                        // The part after '*' becomes the link stored in ContentDescription; the
                        // part before it is the display name.
                        string[] CategoryNameUrl = CategoryIdUrl[1].Split('*');
                        // The name arrives HTML-encoded, so "&amp;" is turned back into "&" for
                        // display only.
                        tvChildItemCategories.Text = CategoryNameUrl[0].Replace("&amp;", "&");
                        tvChildItemCategories.ContentDescription = CategoryNameUrl[1];
                        rlChildCategories.AddView(tvChildItemCategories);
                        trNavigationListSubChildsCategories.AddView(rlChildCategories);

                        trTableLayout3.AddView(trNavigationListSubChildsCategories);
                        tvChildItemCategories.Click += (object sender, EventArgs e) =>
                        {

                            // Clicks are ignored when no school is chosen; the row stays
                            // un-highlighted in that case.
                            if (SchoolUrl != "" && SchoolUrl != "Data not available")
                            {
                                rlChildCategories.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                tvChildItemCategories.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                String url = tvChildItemCategories.ContentDescription;
                                string CategoryId = "0";
                                var intent = new Intent(this, typeof(ActivityWebView));
                                intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                intent.PutExtra("MyData", url);
                                intent.PutExtra("SchoolUrlData", SchoolUrl);

                                // A row id of 0 falls back to CategoryId "0", the same value the
                                // home row sends.
                                if (tvChildItemCategories.Id != 0)
                                {
                                    CategoryId = tvChildItemCategories.Id.ToString();
                                }
                         
                                intent.PutExtra("CategoryId", CategoryId);
                                intent.SetFlags(ActivityFlags.NewTask);
                                Android.App.Application.Context.StartActivity(intent);                                

                            }
                        };
                    } 

                }
                else
                {
                    // The placeholder has id 0 and no click handler, so tapping it does nothing.
                    TableRow trNavigationListSubChildsCategories = new TableRow(this);
                    trNavigationListSubChildsCategories.ContentDescription = "trNavigationListSubChildsCategories";
                    trNavigationListSubChildsCategories.SetBackgroundResource(Resource.Drawable.nselected);
                    trNavigationListSubChildsCategories.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));
                    // Creating a child view holder
                    RelativeLayout rlChildCategories = new RelativeLayout(this);
                    rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                    TextView tvChildItemCategories = new TextView(this);
                    tvChildItemCategories.Gravity = GravityFlags.Left;
                    tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                    tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                    tvChildItemCategories.Id = 0;
                    tvChildItemCategories.TextSize = 17f;
                    tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));
                    tvChildItemCategories.ContentDescription = "";
                    tvChildItemCategories.Text = "Empty";
                    rlChildCategories.AddView(tvChildItemCategories);

                    trNavigationListSubChildsCategories.AddView(rlChildCategories);
                    trTableLayout3.AddView(trNavigationListSubChildsCategories);
                }
               
            }
            catch (Exception ex)
            {
                // Rethrows to the caller; in OnCreate's path that is the UI-thread bind callback.
                throw ex;
            }
    
        }
        /// <summary>
        /// Builds header names and a map from each header to its child strings: Home is empty,
        /// Settings has six fixed labels, Favorites comes from GetRecord as "name*url" strings and
        /// Categories takes the given list.
        /// </summary>
        private void FnGetListData(List<string> lstCategories)
        {



            listDataHeader = new List<string>();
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
                ds = GetRecord(_DeviceId ,SchoolUrl);
                // "Empty" marks a successful query with no rows, while a null or table-less result
                // gives six numbered placeholder titles.
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (var J = 0; J < ds.Tables[0].Rows.Count; J++)
                        {
                            lstFavorites.Add(ds.Tables[0].Rows[J]["FavoriteArticleName"].ToString() + "*" + ds.Tables[0].Rows[J]["FavoriteArticleURL"].ToString());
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

        
            // Dictionary.Add throws on a duplicate key, so the four header names must stay
            // distinct.
            listDataChild.Add(listDataHeader[0], lstHome); // Header, Child data
            listDataChild.Add(listDataHeader[1], lstSettings);

            listDataChild.Add(listDataHeader[2], lstFavorites);
            listDataChild.Add(listDataHeader[3], lstCategories);

        }

        /// <summary>
        /// Reads every cached category, or returns null on any error. Fill opens and closes the
        /// unopened connection itself, and an empty table gives a DataSet whose first table has no
        /// rows.
        /// </summary>
        public DataSet GetCategories()
        {
            DataSet ds = new DataSet();
            try
            {
                var con = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
                System.Console.WriteLine(con);
				// The first SELECT returns the rows with slug 'campus' and UNION ALL appends all
				// other rows after them, so that category leads the list.
				string sql = "SELECT * FROM tbl_Category where CategorySlug = 'campus' UNION ALL SELECT * FROM tbl_Category where CategorySlug <> 'campus'";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
					Mono.Data.Sqlite.SqliteDataAdapter adapter = new Mono.Data.Sqlite.SqliteDataAdapter(cmd);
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
        /// Downloads the category JSON array, replaces tbl_Category with it and returns
        /// "id~name*link" strings for the categories not on the hide list, or a list holding only
        /// "Empty" if the download or parse fails. It blocks until its UI-thread step finishes, so
        /// it must be called from a worker thread, as OnCreate's thread does through
        /// GetCategaryData.
        /// </summary>
        public List<string> SaveCategiesLocal(string url)
        {
            List<string> _ListCategary = new List<string>();
            // Signalled at the end of the UI-thread step; the caller waits on it so the returned
            // list is complete.
            ManualResetEvent categoriesSaved = new ManualResetEvent(false);
            // The download runs on its own thread, and database and view work are then posted to
            // the UI thread.
            new Thread(new ThreadStart(delegate
            {
                string str = "";
                using (var webClient = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        str = webClient.DownloadString(url);
                        // The reply is a bare JSON array, so it is wrapped as {"results": [...]}
                        // to let JSONObject parse it and GetJSONArray read it back.
                        str = "{\"results\":" + str + "}";
                        // Parsing here rejects a bad reply early: the exception lands in the
                        // catch, which clears str and records "Empty".
                        new JSONObject(str).GetJSONArray("results");
                    }
                    catch (Exception ex)
                    {
                        // With str empty the UI step skips all database work, so the cached
                        // categories stay as they were.
                        str = "";
                        _ListCategary.Add("Empty");
                    }
                }
                // Database writes and view creation both happen here; the worker thread only
                // downloads.
                RunOnUiThread(() =>
                {
                    if (str != "")
                    {
                        JSONObject responseJsonObject = new JSONObject(str);

                        JSONArray responseArray = responseJsonObject.GetJSONArray("results");

                        using (Mono.Data.Sqlite.SqliteConnection dbconn = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath))
                        {
                            dbconn.Open();
                            using (Mono.Data.Sqlite.SqliteCommand cmd = new Mono.Data.Sqlite.SqliteCommand(dbconn))
                            {
                                // Old rows are wiped before the new ones are inserted. VACUUM runs
                                // as a separate step before BeginTransaction because SQLite cannot
                                // VACUUM inside a transaction.
                                cmd.CommandText = "DELETE FROM tbl_Category; VACUUM;";
                                cmd.ExecuteNonQuery();
                                // All inserts share one transaction and become visible together at
                                // Commit.
                                using (var Transaction = dbconn.BeginTransaction())
                                {
                                    // Rows are drawn straight away; ExpandableListDataCategories
                                    // later clears and redraws them from the returned list.
                                    TableLayout trTableLayout3 = (TableLayout)this.FindViewById(Resource.Id.trTableLayout3);
                                    trTableLayout3.RemoveAllViews();
                                    for (var i = 0; i < responseArray.Length(); i++)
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
											// Builds the same "id~name*link" format that
											// GetCategaryData produces and
											// ExpandableListDataCategories splits.
											string s = responseArray.GetJSONObject(i).GetString("id") + "~" + responseArray.GetJSONObject(i).GetString("name") + "*" + responseArray.GetJSONObject(i).GetString("link") + "";

                                            List<string> hideCategoryItems = new List<string>();
                                            // Hidden categories are still written to the table but
                                            // left out of the list and the drawer; names are
                                            // compared in lowercase.
                                            hideCategoryItems = _SH101Settings.GetListHidecategoryItems();


                                            // The category name is lowered before the lookup, so a
                                            // match against the hide list does not depend on the
                                            // case the server sends.
                                            if (!(hideCategoryItems.Exists(x => x == responseArray.GetJSONObject(i).GetString("name").ToLower())))
                                            {
                                                _ListCategary.Add(s);

                                                TableRow trNavigationListSubChildsCategories = new TableRow(this);
                                                trNavigationListSubChildsCategories.ContentDescription = "trNavigationListSubChildCategories";
                                                trNavigationListSubChildsCategories.SetBackgroundResource(Resource.Drawable.nselected);
                                                trNavigationListSubChildsCategories.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                                                RelativeLayout rlChildCategories = new RelativeLayout(this);
                                                rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);
                                                TextView tvChildItemCategories = new TextView(this);
                                                tvChildItemCategories.Gravity = GravityFlags.Left;
                                                tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                                                tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));

                                                tvChildItemCategories.TextSize = 17f;
                                                tvChildItemCategories.SetTextColor(Android.Graphics.Color.ParseColor("#a9a9b3"));

                                                tvChildItemCategories.Id = Convert.ToInt32(responseArray.GetJSONObject(i).GetString("id"));
                                                tvChildItemCategories.Text = responseArray.GetJSONObject(i).GetString("name").Replace("&amp;", "&");
                                                tvChildItemCategories.ContentDescription = responseArray.GetJSONObject(i).GetString("link");
                                                rlChildCategories.AddView(tvChildItemCategories);
                                                trNavigationListSubChildsCategories.AddView(rlChildCategories);

                                                trTableLayout3.AddView(trNavigationListSubChildsCategories);
                                                tvChildItemCategories.Click += (object sender, EventArgs e) =>
                                                {

                                                    if (SchoolUrl != "" && SchoolUrl != "Data not available")
                                                    {
                                                        rlChildCategories.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                                        tvChildItemCategories.SetBackgroundResource(Resource.Color.sndsettinglistbackguard);
                                                        String url = tvChildItemCategories.ContentDescription;
                                                        string CategoryId = "0";
                                                        var intent = new Intent(this, typeof(ActivityWebView));
                                                        intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                                        intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                                        intent.PutExtra("MyData", url);
                                                        intent.PutExtra("SchoolUrlData", SchoolUrl);

                                                        if (tvChildItemCategories.Id != 0)
                                                        {
                                                            CategoryId = tvChildItemCategories.Id.ToString();
                                                        }
                                                        intent.PutExtra("CategoryId", CategoryId);
                                                        intent.SetFlags(ActivityFlags.NewTask);
                                                        Android.App.Application.Context.StartActivity(intent);

                                                    }
                                                };

                                            }

                                        
                                        }
                                        catch (Exception ex)
                                        {
                                            // A category with a missing field or a non-numeric id
                                            // is skipped, and the rest still get saved.
                                            continue;
                                        }
                                    }
                                    // Commit runs even if some items were skipped, keeping every
                                    // item that inserted.
                                    Transaction.Commit();

                                }
                            }
                            dbconn.Close();
                        }
                    }
                    // The spinner is switched off here as well as in OnCreate's callback, since
                    // this path can finish first.
                    refresher.Refreshing = false;
                    // Released on every UI-step path, including a failed download, so the waiting
                    // caller always returns.
                    categoriesSaved.Set();
                });
            })).Start();
            // Blocks this call until the UI-thread step has signalled, so _ListCategary is fully
            // filled when returned.
            categoriesSaved.WaitOne();

            return _ListCategary;

        }
        /// <summary>
        /// Returns category strings from the local cache when it has rows, otherwise downloads and
        /// caches them through SaveCategiesLocal; url is used only in the download case.
        /// </summary>
        private List<string> GetCategaryData(string url)
        {
            List<string> _ListCategary = new List<string>();
            DataSet ds = new DataSet();
            ds = GetCategories();


            // A null result (query error, e.g. a missing table) and an empty table both lead to
            // the download.
            if (ds != null && ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    for (var i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        // hide categories
                        List<string> hideCategoryItems = new List<string>();
                        
                        // The hide list is fetched again on each loop pass and compared with the
                        // stored lowercase name, lowered once more.
                        hideCategoryItems = _SH101Settings.GetListHidecategoryItems();

                        
                        // Rows whose lowercase name is on the hide list are left out, matching the
                        // filter SaveCategiesLocal applied when caching.
                        if (!(hideCategoryItems.Exists(x => x == ds.Tables[0].Rows[i]["CategoryNameLowerCase"].ToString().ToLower())))
                        {
                            // Same "id~name*link" layout as SaveCategiesLocal builds, so both
                            // sources feed ExpandableListDataCategories the same way.
                            _ListCategary.Add(ds.Tables[0].Rows[i]["CategoryID"].ToString() + "~" + ds.Tables[0].Rows[i]["CategoryName"].ToString() + "*" + ds.Tables[0].Rows[i]["CategoryUrl"].ToString() + "");
                        }
                        
                        
                    }
                }
                else
                {

                    // An empty cache triggers a download; this runs on OnCreate's worker thread,
                    // which lets SaveCategiesLocal block.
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
        /// Returns this device's favorites for one school as a DataSet, or null on any error; Fill
        /// opens the connection itself. Callers treat null and zero rows as "no favorites".
        /// </summary>
        public DataSet GetRecord(string DeviceId, string SchoolURL)
        {
            DataSet ds = new DataSet();
            try
            {
                var con = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
                System.Console.WriteLine(con);
                string sql = "SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL";

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
					cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
					// The adapter fills a new table in ds with all matching rows and columns.
					Mono.Data.Sqlite.SqliteDataAdapter adapter = new Mono.Data.Sqlite.SqliteDataAdapter(cmd);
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
        /// Returns the profile row for this device, or null on any error; OnCreate reads
        /// DisplayTextSize from its first row if one exists.
        /// </summary>
        public DataSet GetFontSizeRecord(string DeviceId) 
        {
            DataSet ds = new DataSet();
            try
            {
                var con = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
                System.Console.WriteLine(con);
                string sql = "SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    Mono.Data.Sqlite.SqliteDataAdapter adapter = new Mono.Data.Sqlite.SqliteDataAdapter(cmd);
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

    }
}
