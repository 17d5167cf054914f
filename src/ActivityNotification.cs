/*
 * Android screen that asks whether to turn on push notifications for the selected school. It also
 * hosts a slide-in navigation panel with settings, favorites and categories. OnCreate reads intent
 * extras and the local SQLite database, then loads categories on a worker thread, from
 * tbl_Category or by download, and binds the panel on the UI thread. Server-backed changes (text
 * size, notification choice, favorite deletion, reset) POST on a background thread and mirror the
 * change into SQLite only after a usable reply. They return a code that a UI-thread callback turns
 * into navigation, an alert or a toast.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Mono.Data.Sqlite;
using Org.Json;

namespace SOLRANOR
{
    /// <summary>
    /// Not the launcher activity. Declaring Orientation and ScreenSize as handled configuration
    /// changes means rotating the device does not recreate the activity, so OnCreate and its
    /// category-loading thread run once per launch rather than once per rotation.
    /// </summary>
    [Activity(MainLauncher = false, Icon = "@drawable/Icon", NoHistory = false, Theme = "@style/MyTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class ActivityNotification : AppCompatActivity
    {
        #region LocalVariablesAndResources
        /// <summary>
        /// File name of the SQLite database. OnCreate joins it with the Personal folder to form
        /// dbPath. Every query helper in this class opens its own connection on that path, and
        /// ResetMobUser deletes the whole file.
        /// </summary>
        static string db_file = "db_dalleno.db";
        /// <summary>
        /// Supplies the endpoint URLs, AppId and AppType query values, sharing title and link, the
        /// hidden-category list and the two web-client types with timeouts used by the server calls
        /// below.
        /// </summary>
        SH101Settings _SH101Settings = new SH101Settings();
        /// <summary>
        /// Filled by FnGetListData: listDataHeader holds the four group names, and listDataChild
        /// maps each of those names to its child strings.
        /// </summary>
        List<string> listDataHeader;
        Dictionary<string, List<string>> listDataChild;
        /// <summary>
        /// Base URL of the selected school, taken from the "MyData" extra. It holds "Data not
        /// available" when the extra is missing and becomes "" after a successful reset, so
        /// handlers test both values before navigating.
        /// </summary>
        string SchoolUrl = "";
        /// <summary>
        /// Kept as strings because they travel between activities as intent extras. DisplayTextSize
        /// is expected to be one of the seek bar labels "-2" to "4", and IsAutoRefresh must be
        /// integer text because the seek bar handler passes it through Convert.ToInt32.
        /// </summary>
        String DisplayTextSize = "0", IsAutoRefresh = "0";
        /// <summary>
        /// ll is the navigation panel container and llLoader an overlay shown together with it.
        /// Tapping the overlay hides both (LlLoader_Click).
        /// </summary>
        LinearLayout ll, llLoader, llNavigationPanel;
        /// <summary>
        /// Id of the active notification row, read by DontAllow from tbl_MobUserNotification. While
        /// it is 0, DontAllow reports an error instead of contacting the server.
        /// </summary>
        int MobUserNotification_ID = 0;
        ImageView imgClientPortalLogo;
        /// <summary>
        /// Static, so these views are assigned by whichever instance ran OnCreate last and are
        /// shared by all instances of this class.
        /// </summary>
        protected static LinearLayout llLoaderWebView;
        protected static ProgressBar progress;
        /// <summary>
        /// One non-cancelable, indeterminate dialog shared by the long-running actions. Each action
        /// shows it before starting work and hides it in its final UI-thread callback.
        /// </summary>
        ProgressDialog _progressDialog;
        RelativeLayout rlNotifyMe, rlMaybeLater;
        /// <summary>
        /// Device key read from the default shared preferences entry "Device_Unique_Id", or "0"
        /// when absent. It is sent as the IMEI query parameter and used as the IMEI key in every
        /// local table query.
        /// </summary>
        public static String _DeviceId;
        String dbPath;
        TextView lblDontMiss, lblNextIssue;
        /// <summary>
        /// Swipe layout used only as a busy spinner. OnCreate disables pulling, and code sets
        /// Refreshing directly while work runs.
        /// </summary>
        public static SwipeRefreshLayout refresher;
        List<TextView> TextViewsList = new List<TextView>();
        /// <summary>
        /// Re-entrance guard for Maybe Later, Allow and Don't Allow. It is 0 when idle and 1 while
        /// one of them is in flight. It is set on the UI thread before the work starts and reset to
        /// 0 in the last UI-thread callback, so repeated taps are ignored in between.
        /// </summary>
        int CheckItemClick = 0;
        /// <summary>
        /// Seek bar labels "-2" to "4", built in ExpandableListBind. A label's index equals the
        /// seek bar progress, so FindIndex on DisplayTextSize gives the thumb position, e.g. "1"
        /// gives 3.
        /// </summary>
        List<string> list;
        /// <summary>
        /// These panel views are looked up in ExpandableListBind, which runs only after the
        /// category load finishes. Until then they are null, and OnOptionsItemSelected tests
        /// arrowImageView1 for that state.
        /// </summary>
        Infteh.ComboSeekBar seekBarTextSize; TableRow trNavigationListHome; TextView lblListItemAbout, lblListItemShareThisApp, lblListItemEditNotification, lblListItemSupport, lblListItemResetSettings; RelativeLayout rlListItemAbout, rlListItemShareThisApp, rlListItemEditNotification, rlListItemSupport, rlListItemResetSettings; ImageView arrowImageView1, arrowImageView2, arrowImageView3; TableRow trNavigationListChildsSettings, trNavigationListChildsFavorites, trNavigationListChildsCategories;
        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_main);
            // The swipe layout is needed early because OnCreate sets Refreshing before the
            // category thread starts.
            refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.mainSwipeRefresh);
            _progressDialog = new ProgressDialog(this);
            _progressDialog.Indeterminate = true;
            _progressDialog.SetMessage("Please wait...");
            _progressDialog.SetCancelable(false);

            lblDontMiss = FindViewById<TextView>(Resource.Id.lblDontMiss);
            lblNextIssue = FindViewById<TextView>(Resource.Id.lblNextIssue);

            TextSizesHolder();
            // Missing extras default to "0". The stored profile row read below overrides
            // DisplayTextSize when one exists.
            DisplayTextSize = Intent.GetStringExtra("DisplayTextSize") ?? "0";
            IsAutoRefresh = Intent.GetStringExtra("IsAutoRefresh") ?? "0";
            // "Data not available" is the sentinel that the navigation handlers and the category
            // loader check for.
            SchoolUrl = Intent.GetStringExtra("MyData") ?? "Data not available";

            imgClientPortalLogo = FindViewById<ImageView>(Resource.Id.imgClientPortalLogo);

            Android.Content.Context context = Android.App.Application.Context;
            ISharedPreferences sp = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            // The same key is used for the local queries and as the IMEI parameter on every server
            // call.
            _DeviceId = sp.GetString("Device_Unique_Id", "0");

            // dbPath must be set before GetFontSizeRecord and every other database helper, because
            // they all build their connection string from this field.
            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.Personal), db_file);
            // GetFontSizeRecord returns null on any failure, so both null and an empty table fall
            // back to the intent value. A stored row wins over the extra.
            System.Data.DataSet fontSizeRecord = GetFontSizeRecord(_DeviceId);
            if (fontSizeRecord != null && fontSizeRecord.Tables[0].Rows.Count > 0)
            {
                DisplayTextSize = fontSizeRecord.Tables[0].Rows[0]["DisplayTextSize"].ToString();
            }

            llLoaderWebView = FindViewById<LinearLayout>(Resource.Id.llLoaderWebView);
            progress = FindViewById<ProgressBar>(Resource.Id.progressWebView);
            llNavigationPanel = FindViewById<LinearLayout>(Resource.Id.llNavigationPanel);
            // Attaching this empty handler makes the panel clickable, so taps on the panel itself
            // are consumed and do nothing.
            llNavigationPanel.Click += LlNavigationPanel_Click;

            rlNotifyMe = FindViewById<RelativeLayout>(Resource.Id.rlNotifyMe);
            rlNotifyMe.Click += RlNotifyMe_Click;

            rlMaybeLater = FindViewById<RelativeLayout>(Resource.Id.rlMaybeLater);
            rlMaybeLater.Click += RlMaybeLater_Click;

            ll = FindViewById<LinearLayout>(Resource.Id.ll);
            // The panel starts hidden. The toolbar home button and the overlay toggle it
            // afterwards.
            ll.Visibility = ViewStates.Gone;

            llLoader = FindViewById<LinearLayout>(Resource.Id.llLoader);
            llLoader.Click += LlLoader_Click;

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            // icon_arrow_right marks the closed panel and icon_arrow_right1 the open one.
            // OnOptionsItemSelected, LlLoader_Click and HideNavigationDrawer keep the icon in step
            // with ll.Visibility.
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_arrow_right);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // Pull-to-refresh is turned off, so the spinner appears only when code sets
            // Refreshing. The four colors cycle while it spins.
            refresher.Enabled = false;
            refresher.SetColorScheme(Resource.Color.blue, Resource.Color.orange, Resource.Color.gray, Resource.Color.green);

            toolbar.InflateMenu(Resource.Xml.opentoolbar_menu);

            // client_logo.png in the Personal folder replaces the default school logo when
            // present. ResetMobUser deletes this file, so after a reset the default drawable is
            // shown again.
            string path2 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "client_logo.png");
            bool _exists = System.IO.File.Exists(path2);
            if (_exists)
            {
                // Decode the image into an Android Bitmap
                Bitmap bitmap = BitmapFactory.DecodeFile(path2);
                imgClientPortalLogo.SetImageBitmap(bitmap);
            }
            else
                imgClientPortalLogo.SetImageResource(Resource.Drawable.default_school_logo);


            // The worker thread assigns this variable and the posted UI action reads it. The
            // action is posted after the assignment, so it sees the loaded list.
            List<string> lstCategories = new List<string>();

            // The spinner stays on until the UI callback below or SaveCategiesLocal clears it.
            refresher.Refreshing = true;

            // This runs on a worker thread because GetCategaryData may download and then block
            // inside SaveCategiesLocal until the UI thread has saved the categories. Calling it on
            // the UI thread would wait on itself.
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                // With no school selected, an empty list is passed on, and
                // ExpandableListDataCategories renders it as a single "Empty" row.
                if (SchoolUrl != "" && SchoolUrl != "Data not available")
                {
                    if (SchoolUrl != "Data not available")
                    {
                        // The download URL is SchoolUrl followed by SchoolCategaryUrl.
                        // GetCategaryData uses it only when the local tbl_Category has no usable
                        // rows.
                        lstCategories = GetCategaryData(SchoolUrl + _SH101Settings.SchoolCategaryUrl);
                    }
                    else
                        lstCategories = new List<string>();
                }
                else
                    lstCategories = new List<string>();

                // ExpandableListBind looks up and creates views, so it must run on the UI thread.
                // Clearing the spinner here ends the busy state started above.
                RunOnUiThread(() =>
                {
                    ExpandableListBind(lstCategories);
                    refresher.Refreshing = false;
                });

            })).Start();
        }

        #region AlertsButtonClick
        /// <summary>
        /// Skips the notification choice and opens ActivityWebView on the school's front page with
        /// CategoryId "0". The CheckItemClick guard drops further taps until the UI callback below
        /// resets it.
        /// </summary>
        private void RlMaybeLater_Click(object sender, EventArgs e)
        {
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;
                refresher.Refreshing = true;
                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    try
                    {
                        string MyData = SchoolUrl;
                        // Both extras carry SchoolUrl here. Elsewhere "MyData" holds the page to
                        // open and "SchoolUrlData" the school, as in the category and favorite
                        // taps.
                        Intent _Intent = new Intent(this, typeof(ActivityWebView));
                        _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                        _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                        _Intent.PutExtra("SchoolUrlData", MyData);
                        _Intent.PutExtra("MyData", MyData);
                        string CategoryId = "0";
                        _Intent.PutExtra("CategoryId", CategoryId);
                        StartActivity(_Intent);
                    }
                    catch (Exception ex)
                    {
                        // Only this exact message gets the connectivity alert. Any other exception
                        // falls through to the short toast.
                        if (ex.Message == "Error: ConnectFailure (Network is unreachable)")
                        {
                            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                            alert.SetTitle("Error");
                            alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                            alert.SetCancelable(false);
                            alert.SetNegativeButton("OK", (senderAlert, args) =>
                            {
                            });
                            alert.Show();
                        }
                        else
                            Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                    }

                    // Runs whether StartActivity succeeded or threw, so the guard and spinner are
                    // reset in both cases.
                    RunOnUiThread(() =>
                    {
                        CheckItemClick = 0;
                        refresher.Refreshing = false;
                    });
                })).Start();

            }
        }

        /// <summary>
        /// A tap on the overlay behind the panel closes the panel and restores the closed-state
        /// home icon, the same as HideNavigationDrawer.
        /// </summary>
        private void LlLoader_Click(object sender, EventArgs e)
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_arrow_right);
        }

        /// <summary>
        /// Highlights the Notify Me button and shows a custom dialog with Allow and Don't Allow
        /// buttons. Each button dismisses the dialog before starting its flow, so the progress
        /// dialog shown by Allow or DontAllow is not covered by it.
        /// </summary>
        private void RlNotifyMe_Click(object sender, EventArgs e)
        {
            rlNotifyMe.SetBackgroundResource(Resource.Drawable.bgNotifyMeAlertButtonClickColor);
            View view = LayoutInflater.Inflate(Resource.Layout.cstm_alert_dialogbox_notificatons, null);
            // Creates the dialog box.
            Android.App.AlertDialog dialog = new Android.App.AlertDialog.Builder(this).Create();
            dialog.SetView(view);
            // Touching outside does not close the dialog, so the user has to answer with one of
            // the two buttons.
            dialog.SetCanceledOnTouchOutside(false);

            var btnDontallow = view.FindViewById<TextView>(Resource.Id.btnDontallow);
            btnDontallow.Click += delegate
            {
                dialog.Dismiss();
                DontAllow();
            };

            var btnAllow = view.FindViewById<TextView>(Resource.Id.btnAllow);
            btnAllow.Click += delegate
            {
                dialog.Dismiss();
                Allow();
            };
            dialog.Show();
        }
        #endregion

        #region NavigationSlider
        /// <summary>
        /// Inflates the toolbar menu from the navigationview resource. The home button itself is
        /// handled in OnOptionsItemSelected.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Xml.navigationview, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The home button toggles the navigation panel instead of navigating up.
                case Android.Resource.Id.Home:
                    // arrowImageView1 is still null until ExpandableListBind has run after the
                    // category load, so taps during loading are swallowed here rather than
                    // touching unbound views.
                    if (arrowImageView1 == null)
                    {
                        return true;
                    }
                    // Every group is collapsed first, so the panel opens or closes with no group
                    // expanded.
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                    // Toggles on ll's current visibility. Opening shows the overlay and the
                    // open-state icon, and closing reverses all three.
                    if (ll.Visibility == ViewStates.Gone)
                    {
                        llLoader.Visibility = ViewStates.Visible;
                        ll.Visibility = ViewStates.Visible;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_arrow_right1);
                    }
                    else
                    {
                        llLoader.Visibility = ViewStates.Gone;
                        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_arrow_right);
                        ll.Visibility = ViewStates.Gone;
                    }
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Closes the panel and overlay and restores the closed-state home icon. It is called
        /// before alerts so the panel does not stay open behind them.
        /// </summary>
        public void HideNavigationDrawer()
        {
            ll.Visibility = ViewStates.Gone;
            llLoader.Visibility = ViewStates.Gone;
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_arrow_right);
        }

        /// <summary>
        /// Intentionally does nothing. Its only effect is that the panel counts as clickable.
        /// </summary>
        private void LlNavigationPanel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The Home entry opens ActivityWebView on the school front page with CategoryId "0".
        /// Without a selected school it closes the panel and asks the user to select one.
        /// </summary>
        private void TrNavigationListHome_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                string MyData = SchoolUrl;
                Intent _Intent = new Intent(this, typeof(ActivityWebView));
                _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                _Intent.PutExtra("SchoolUrlData", MyData);
                _Intent.PutExtra("MyData", MyData);
                string CategoryId = "0";
                _Intent.PutExtra("CategoryId", CategoryId);
                StartActivity(_Intent);
            }
            else
            {
                HideNavigationDrawer();
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle("Alert");
                alert.SetMessage("Select school first");
                alert.SetCancelable(false);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    // Confirming finishes this activity and starts ActivitySplash, where a school
                    // can be chosen.
                    this.Finish();
                    StartActivity(typeof(ActivitySplash));
                });
                alert.Show();
            }
            // Applies in both branches, sliding the new screen in from the left.
            this.OverridePendingTransition(Resource.Animation.in_from_left, Resource.Animation.out_to_right);
        }

        #endregion

        #region ExpandableList
        /// <summary>
        /// Saves the text size and auto-refresh flag, first on the server and then in
        /// tbl_MobUserProfile. It returns 1 when both succeed, -1 on connect, timeout or
        /// name-resolution failure, and 0 for an empty or "0" reply or a local database error. It
        /// blocks on the network, so callers run it on a worker thread.
        /// </summary>
        public int InsertMobUserProfile(string IMEI, int DisplayTextSize, int IsAutoRefresh)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
                    // IMEI and the two integers are appended as they are, without escaping. The
                    // integers use ToString, e.g. -2 becomes "-2".
                    string url = _SH101Settings.InsertUserProfileUrl + "?IMEI=" + IMEI + "&DisplayTextSize=" + DisplayTextSize.ToString() + "&IsAutoRefresh=" + IsAutoRefresh.ToString() + "&AppID=" + _SH101Settings.AppId;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    // Network failures are recorded as marker strings named after the
                    // WebExceptionStatus value. Any other failure leaves Return empty, which later
                    // maps to 0.
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            // The reply is used only when it is non-empty, not "0" and not one of the three
            // markers. For example, "1" writes the local row, "0" returns 0, and a timeout returns
            // -1. A server reply whose text equals a marker is treated as a network failure.
            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    //create DB Connection
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // Two statements run as an upsert keyed by IMEI. The first inserts a row only
                    // when none exists for this device, and the second then overwrites both values
                    // on the device's row.
                    string stm = "INSERT OR IGNORE INTO tbl_MobUserProfile (IMEI,DisplayTextSize,IsAutoRefresh) select @IMEI, @DisplayTextSize, @IsAutoRefresh WHERE NOT EXISTS (SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI); Update tbl_MobUserProfile SET DisplayTextSize = @DisplayTextSize,IsAutoRefresh = @IsAutoRefresh WHERE IMEI = @IMEI";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = stm;
                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@DisplayTextSize", DisplayTextSize);
                    cmd.Parameters.AddWithValue("@IsAutoRefresh", IsAutoRefresh);
                    // The affected-row count is reduced to 1, because
                    // SeekBarTextSize_ProgressChanged tests for exactly 1.
                    result = cmd.ExecuteNonQuery();
                    conn.Close();
                    if (result > 0)
                        result = 1;
                }
                catch (Exception _x)
                {
                    // A local failure returns 0 even though the server already accepted the
                    // change.
                    result = 0;
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }
            }
            else
            {
                // Reaching here means Return is "", "0" or a network marker. Only the markers pass
                // this test and yield -1.
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }
            return result;
        }

        /// <summary>
        /// Sends a new text size after the user moves the seek bar. On success DisplayTextSize is
        /// updated. On any failure the thumb returns to the stored size, with an alert for network
        /// errors.
        /// </summary>
        private void SeekBarTextSize_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            // Setting Progress from code also raises this event, with FromUser false. Ignoring
            // those calls stops the rollback below from posting to the server again.
            if (!e.FromUser)
            {
                return;
            }
            _progressDialog.Show();
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                int ProgressValue = 0;
                // Maps progress 0 to 6 onto the labels -2 to 4, i.e. progress minus 2. For
                // example, progress 5 sends 3. A progress outside 0 to 6 leaves 0.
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
                // The server and database call runs off the UI thread. IsAutoRefresh must hold
                // integer text here or Convert.ToInt32 throws.
                i = InsertMobUserProfile(_DeviceId, ProgressValue, Convert.ToInt32(IsAutoRefresh));

                RunOnUiThread(() =>
                {
                    // Only a result of 1 commits the new size. Both other cases move the thumb
                    // back to the index of the previous DisplayTextSize, e.g. "0" gives index 2.
                    if (i == 1)
                    {
                        //Insert Success
                        DisplayTextSize = Convert.ToString(ProgressValue);
                    }
                    else if (i == -1)
                    {
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);

                        Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                        alert.SetTitle("Error");
                        alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                        alert.SetCancelable(false);
                        alert.SetNegativeButton("OK", (senderAlert, args) =>
                        {
                        });
                        alert.Show();
                    }
                    else
                        seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                    // The dialog shown before the thread started is hidden after every outcome.
                    _progressDialog.Hide();
                });

            })).Start();
        }


        /// <summary>
        /// Opens ActivityAbout with the school URL and finishes this screen, so Back from About
        /// does not return here.
        /// </summary>
        private void LblListItemAbout_Click(object sender, EventArgs e)
        {
            rlListItemAbout.SetBackgroundResource(Resource.Color.homeListItemClickColor);
            lblListItemAbout.SetBackgroundResource(Resource.Color.homeListItemClickColor);
            Intent _Intent = new Intent(this, typeof(ActivityAbout));
            _Intent.PutExtra("MyData", SchoolUrl);
            // The intent is started through Application.Context, which is not an Activity. Android
            // requires the NewTask flag for that.
            _Intent.SetFlags(ActivityFlags.NewTask);
            this.Finish();
            Application.Context.StartActivity(_Intent);

        }

        /// <summary>
        /// Opens the system share chooser with the app's sharing title as subject and its sharing
        /// link as text. The row is highlighted while the tap is handled.
        /// </summary>
        private void LblListItemShareThisApp_Click(object sender, EventArgs e)
        {
            lblListItemShareThisApp.SetBackgroundResource(Resource.Color.homeListItemClickColor);
            rlListItemShareThisApp.SetBackgroundResource(Resource.Color.homeListItemClickColor);

            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                // The 100 ms pause keeps the highlighted background on screen briefly before the
                // chooser opens and the colors are reset.
                System.Threading.Thread.Sleep(100);
                RunOnUiThread(() =>
                {
                    var subject = "";
                    subject = _SH101Settings.AppSharingTitle;
                    var intent = new Intent(Android.Content.Intent.ActionSend);
                    intent.SetType("text/plain");
                    var link = _SH101Settings.AppSharingLink;
                    intent.PutExtra(Android.Content.Intent.ExtraSubject, subject);
                    intent.PutExtra(Android.Content.Intent.ExtraText, link);
                    // The chooser is started from Application.Context, so it also needs the
                    // NewTask flag.
                    var chooserIntent = Intent.CreateChooser(intent, "Share via");
                    chooserIntent.SetFlags(ActivityFlags.NewTask);
                    Application.Context.StartActivity(chooserIntent);
                    _progressDialog.Hide();
                    lblListItemShareThisApp.SetBackgroundResource(Resource.Color.homeListItemColor);
                    rlListItemShareThisApp.SetBackgroundResource(Resource.Color.homeListItemColor);
                });
            })).Start();
        }

        /// <summary>
        /// Reopens this same activity to edit the notification choice, or shows an alert when no
        /// school is selected.
        /// </summary>
        private void LblListItemEditNotification_Click(object sender, EventArgs e)
        {
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                // Only "MyData" is passed, so the new instance starts with DisplayTextSize and
                // IsAutoRefresh at "0" until its OnCreate reloads DisplayTextSize from
                // tbl_MobUserProfile.
                Intent _Intent = new Intent(this, typeof(ActivityNotification));
                _Intent.PutExtra("MyData", SchoolUrl);
                _Intent.SetFlags(ActivityFlags.NewTask);
                this.Finish();
                Application.Context.StartActivity(_Intent);
            }
            else
            {
                // The row stays highlighted while the alert is open. The OK handler restores the
                // normal colors.
                rlListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                lblListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle("Alert");
                alert.SetMessage("Select school first");
                alert.SetCancelable(false);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    rlListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemColor);
                    lblListItemEditNotification.SetBackgroundResource(Resource.Color.homeListItemColor);
                });
                alert.Show();
            }

        }

        /// <summary>
        /// Opens ActivitySpport with the school URL and finishes this screen, using NewTask because
        /// it starts through Application.Context.
        /// </summary>
        private void LblListItemSupport_Click(object sender, EventArgs e)
        {
            rlListItemSupport.SetBackgroundResource(Resource.Color.homeListItemClickColor);
            lblListItemSupport.SetBackgroundResource(Resource.Color.homeListItemClickColor);
            Intent _Intent = new Intent(this, typeof(ActivitySpport));
            _Intent.PutExtra("MyData", SchoolUrl);
            _Intent.SetFlags(ActivityFlags.NewTask);
            this.Finish();
            Application.Context.StartActivity(_Intent);
        }

        /// <summary>
        /// Clears the app's cached web data: the cache directory, the WebView Cache and Local
        /// Storage directories and the two WebView database files. Any exception ends the cleanup
        /// and shows a toast.
        /// </summary>
        public void trimCache(Android.Content.Context context)
        {
            try
            {
                // FilesDir.Parent is the app's data directory, so these paths are siblings of the
                // files folder.
                string path = this.FilesDir.Parent + "/cache";
                Java.IO.File dir = new Java.IO.File(path);
                if (dir != null && dir.IsDirectory)
                {
                    deleteDir(dir);
                }

                string path2 = this.FilesDir.Parent + "/app_webview/Cache";
                Java.IO.File dir2 = new Java.IO.File(path2);
                string path3 = this.FilesDir.Parent + "/app_webview/Local Storage";
                Java.IO.File dir3 = new Java.IO.File(path3);
                if (dir2 != null && dir2.IsDirectory)
                {
                    deleteDir(dir2);
                }
                if (dir3 != null && dir3.IsDirectory)
                {
                    deleteDir(dir3);
                }
                // DeleteDatabase removes the named database files held by the given context.
                context.DeleteDatabase("webview.db");
                context.DeleteDatabase("webviewCache.db");
            }
            catch (Exception e)
            {
                Toast.MakeText(this, "Error : Data & catch are not cleared", ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Deletes a file or directory tree depth-first. It returns false as soon as one child
        /// cannot be removed, leaving the rest in place, and otherwise returns the result of
        /// deleting dir itself.
        /// </summary>
        public bool deleteDir(Java.IO.File dir)
        {
            if (dir != null && dir.IsDirectory)
            {
                // Children go first because java.io.File.delete removes only empty directories.
                String[] children = dir.List();
                foreach (string child in children)
                {
                    bool success = deleteDir(new Java.IO.File(dir, child));
                    if (!success)
                    {
                        return false;
                    }
                }
            }
            // For a plain file the loop is skipped and only the file is deleted.
            return dir.Delete();
        }

        /// <summary>
        /// Resets the device on the server, then deletes the local database file, the school logo
        /// and the web caches. It returns 1 on success, -1 on connect, timeout or name-resolution
        /// failure, and 0 otherwise, including when the database file is still present after
        /// deletion.
        /// </summary>
        public int ResetMobUser(string DeviceId)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    string url = _SH101Settings.ResetMobUser + "?IMEI=" + DeviceId+ "&AppID=" + _SH101Settings.AppId;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                // File.Delete does not throw when the file is already gone, so the Exists check is
                // what decides success.
                System.IO.File.Delete(dbPath);
                if (System.IO.File.Exists(dbPath))
                    result = 0;
                else
                {
                    // Clearing SchoolUrl makes the handlers in this screen treat the school as
                    // unselected from now on.
                    SchoolUrl = "";
                    result = 1;

                    string path2 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "client_logo.png");
                    bool _exists = System.IO.File.Exists(path2);
                    if (_exists)
                    {
                        System.IO.File.Delete(path2);
                    }

                    // Clears the WebView caches and storage as the last step of the reset.
                    trimCache(this);
                }

            }
            else
            {
                // Same classification as InsertMobUserProfile: only network markers yield -1.
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }


            return result;
        }


        /// <summary>
        /// Asks for confirmation, then runs ResetMobUser on a worker thread. On success it restarts
        /// at ActivitySplash. Network failures get an alert and other failures a toast, both
        /// restoring the row colors.
        /// </summary>
        private void LblListItemResetSettings_Click(object sender, EventArgs e)
        {
            // The panel is closed first so the dialogs are not drawn over it.
            HideNavigationDrawer();
            if (SchoolUrl != "" && SchoolUrl != "Data not available")
            {
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                try
                {
                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                    alert.SetTitle("Alert");
                    alert.SetMessage("Are you sure you want to reset all settings and remove all favorites?");
                    alert.SetCancelable(false);
                    // The reset runs only after OK. Cancel only restores the row colors.
                    alert.SetPositiveButton("OK", (senderAlert, args) =>
                    {
                        _progressDialog.Show();
                        new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                        {
                            int i = 0;
                            i = ResetMobUser(_DeviceId);

                            RunOnUiThread(() =>
                            {
                                _progressDialog.Hide();
                                // Any positive result counts as success. ResetMobUser returns 1 in
                                // that case.
                                if (i > 0)
                                {
                                    Android.App.AlertDialog.Builder alert2 = new Android.App.AlertDialog.Builder(this);
                                    alert2.SetTitle("Reset Complete");
                                    alert2.SetCancelable(false);
                                    alert2.SetPositiveButton("OK", (senderAlert2, args2) =>
                                    {
                                        try
                                        {
                                            // After the reset there is no school or database, so
                                            // the app restarts at ActivitySplash in a new task and
                                            // this screen finishes.
                                            Intent _Intent = new Intent(this, typeof(ActivitySplash));
                                            _Intent.SetFlags(ActivityFlags.NewTask);
                                            this.Finish();
                                            Application.Context.StartActivity(_Intent);

                                        }
                                        catch (Exception _x)
                                        {
                                            rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                            lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                            Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                        }
                                    });
                                    alert2.Show();
                                }
                                else if (i == -1)
                                {
                                    // Network failure restores the row colors and shows the
                                    // connectivity alert. Nothing has been deleted locally in this
                                    // case.
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                    Android.App.AlertDialog.Builder alert2 = new Android.App.AlertDialog.Builder(this);
                                    alert2.SetTitle("Error");
                                    alert2.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                    alert2.SetCancelable(false);
                                    alert2.SetNegativeButton("OK", (senderAlert2, args2) =>
                                    {
                                    });
                                    alert2.Show();
                                }
                                else
                                {
                                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                }
                            });
                        })).Start();
                    });
                    // Cancelling only restores the normal row colors.
                    alert.SetNegativeButton("Cancel", (senderAlert, args) =>
                    {
                        rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                        lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                    });

                    alert.Show();
                }
                catch (Exception _x)
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                }
            }
            else
            {
                // Without a selected school, nothing is reset. The alert's OK restores the colors.
                rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle("Alert");
                alert.SetMessage("Select school first");
                alert.SetCancelable(false);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    rlListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                    lblListItemResetSettings.SetBackgroundResource(Resource.Color.homeListItemColor);
                });
                alert.Show();
            }
        }

        /// <summary>
        /// Binds the navigation panel once the categories are known. It wires the Home row, the
        /// text-size seek bar and the five settings rows, fills the favorites and categories
        /// tables, and sets up the three collapsible groups. OnCreate calls it once, from its UI
        /// callback.
        /// </summary>
        private void ExpandableListBind(List<String> lstCategories)
        {
            trNavigationListHome = FindViewById<TableRow>(Resource.Id.trNavigationListHome);
            trNavigationListHome.Click += TrNavigationListHome_Click;

            seekBarTextSize = (Infteh.ComboSeekBar)FindViewById(Resource.Id.seekBarTextSize);
            //Create list
            list = new List<string>();
            // These seven labels define the seek bar steps. Their order must match the progress
            // mapping in SeekBarTextSize_ProgressChanged.
            list.Add("-2");
            list.Add("-1");
            list.Add("0");
            list.Add("1");
            list.Add("2");
            list.Add("3");
            list.Add("4");

            seekBarTextSize.SetAdapter(list);
            seekBarTextSize.SetColor(Color.ParseColor("#28b7ea"));
            seekBarTextSize.SetBackgroundResource(Resource.Color.homeListItemColor);
            // The initial position is set before the handler is attached, so it does not trigger a
            // server update.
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

            // Arrow 1 belongs to Settings, 2 to Favorites and 3 to Categories. All three start
            // pointing right, meaning collapsed.
            arrowImageView1 = FindViewById<ImageView>(Resource.Id.arrowImageView1);
            arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
            arrowImageView2 = FindViewById<ImageView>(Resource.Id.arrowImageView2);
            arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
            arrowImageView3 = FindViewById<ImageView>(Resource.Id.arrowImageView3);
            arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);

            // Header rows are kept local because only the click handlers below use them. The child
            // rows are fields so OnOptionsItemSelected can collapse them.
            TableRow trNavigationListItemSettings = FindViewById<TableRow>(Resource.Id.trNavigationListItemSettings);
            TableRow trNavigationListItemFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListItemFavorites);
            TableRow trNavigationListItemCategories = FindViewById<TableRow>(Resource.Id.trNavigationListItemCategories);

            trNavigationListChildsSettings = FindViewById<TableRow>(Resource.Id.trNavigationListChildsSettings);
            trNavigationListChildsFavorites = FindViewById<TableRow>(Resource.Id.trNavigationListChildsFavorites);
            trNavigationListChildsCategories = FindViewById<TableRow>(Resource.Id.trNavigationListChildsCategories);

            // Both tables are rebuilt from scratch. Favorites come from the local database on the
            // UI thread, and categories from the list passed in.
            ExpandableListDataFavorites();
            ExpandableListDataCategories(lstCategories);

            // The three groups act as an accordion. Opening one closes the others and points its
            // arrow down, and tapping an open group collapses all of them.
            trNavigationListItemSettings.Click += delegate
            {
                if (trNavigationListChildsSettings.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_down);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Visible;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };


            trNavigationListItemFavorites.Click += delegate
            {
                if (trNavigationListChildsFavorites.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_down);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Visible;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };

            trNavigationListItemCategories.Click += delegate
            {
                if (trNavigationListChildsCategories.Visibility == ViewStates.Gone)
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_down);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Visible;
                }
                else
                {
                    arrowImageView1.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView2.SetImageResource(Resource.Drawable.icon_arrow_right);
                    arrowImageView3.SetImageResource(Resource.Drawable.icon_arrow_right);
                    trNavigationListChildsSettings.Visibility = ViewStates.Gone;
                    trNavigationListChildsFavorites.Visibility = ViewStates.Gone;
                    trNavigationListChildsCategories.Visibility = ViewStates.Gone;
                }
            };

        }


        /// <summary>
        /// Converts density-independent pixels to pixels by multiplying by the display density. For
        /// example, 15 dp at density 1.5 gives 22.5, which callers pass to Convert.ToInt32, and
        /// that rounds half to even, giving 22.
        /// </summary>
        public static float pxFromDp(Context context, float dp)
        {
            return dp * context.Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// Deletes a favorite on the server, then from tbl_MobUserFavorites. It returns the number
        /// of local rows deleted, -1 on connect, timeout or name-resolution failure, and 0
        /// otherwise. A favorite missing locally returns 0 even after the server accepted it.
        /// </summary>
        public int DeleteData(string FavoriteArticleURL, string DeviceId, string SchoolURL)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
                    // The article URL is escaped with EscapeDataString because it is itself a URL
                    // inside the query string. IMEI is appended as it is, and the school is not
                    // sent.
                    string url = _SH101Settings.DeleteUserFavorites + "?IMEI=" + DeviceId + "&FavoriteArticleURL=" + System.Uri.EscapeDataString(FavoriteArticleURL) + "&AppID=" + _SH101Settings.AppId;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            // Same reply classification as the other server helpers: a non-empty reply that is not
            // "0" and not a marker is accepted.
            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    //create DB Connection
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // The local delete also filters on SchoolURL, so only that school's copy of
                    // the favorite is removed.
                    string stm = "DELETE FROM tbl_MobUserFavorites WHERE FavoriteArticleURL = @FavoriteArticleURL AND IMEI = @IMEI AND SchoolURL = @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = stm;
                    cmd.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    result = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception _x)
                {
                    result = 0;
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }
            }
            else
            {
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }
            return result;
        }

        /// <summary>
        /// Upper-cases the first character and leaves the rest unchanged. Null and empty strings
        /// are returned as they are. For example, "sports day" gives "Sports day" and "a" gives
        /// "A".
        /// </summary>
        public string CapitalizeFirstLetter(string s)
        {

            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length == 1) return s.ToUpper();

            // Remove(1) keeps only the first character, which is upper-cased and joined to the
            // unchanged remainder.
            return s.Remove(1).ToUpper() + s.Substring(1);
        }

        /// <summary>
        /// Rebuilds the Categories table from entries shaped "id~name*link". It adds one tappable
        /// row per entry, or a single "Empty" row for a null or empty list or one containing
        /// "Empty". Exceptions are rethrown to the caller.
        /// </summary>
        private void ExpandableListDataCategories(List<string> lstCategories)
        {
            TableLayout tableLayoutCategoriesList = (TableLayout)FindViewById(Resource.Id.mainContent2);
            // Existing rows are removed first, so rows added earlier by SaveCategiesLocal are
            // replaced.
            tableLayoutCategoriesList.RemoveAllViews();
            try
            {
                if (lstCategories != null)
                {
                    // "Empty" is the marker SaveCategiesLocal adds when the download fails. If any
                    // entry equals it, the whole table shows the placeholder.
                    if (lstCategories.Count > 0 && !lstCategories.Contains("Empty"))
                    {
                        // Each row gets its own view variables, and the click handler below
                        // captures them, so each handler opens its own row's link.
                        for (int i = 0; i < lstCategories.Count; i++)
                        {
                            TableRow categoryRow = new TableRow(this);
                            categoryRow.ContentDescription = "trNavigationListSubChildCategories";
                            categoryRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                            categoryRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                            RelativeLayout rlChildCategories = new RelativeLayout(this);
                            rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                            TextView tvChildItemCategories = new TextView(this);
                            tvChildItemCategories.Gravity = GravityFlags.Left;
                            tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                            tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                            tvChildItemCategories.TextSize = 17;
                            tvChildItemCategories.SetTextColor(Color.ParseColor("#a9a9b3"));

                            // For example, "7~Arts &amp; Music*X" splits into Id 7, text "Arts &
                            // Music" and ContentDescription X. The id text must parse as an
                            // integer or Convert.ToInt32 throws.
                            string[] CategoryIdUrl = lstCategories[i].Split('~');
                            tvChildItemCategories.Id = System.Convert.ToInt32(CategoryIdUrl[0].Trim());

                            // The link is stored in ContentDescription, which the click handler
                            // reads back as the page to open.
                            string[] CategoryNameUrl = CategoryIdUrl[1].Split('*');
                            tvChildItemCategories.Text = CategoryNameUrl[0].Replace("&amp;", "&");
                            tvChildItemCategories.ContentDescription = CategoryNameUrl[1];
                            rlChildCategories.AddView(tvChildItemCategories);

                            categoryRow.AddView(rlChildCategories);
                            tableLayoutCategoriesList.AddView(categoryRow);

                            // Taps do nothing without a selected school. Otherwise the category
                            // page opens in ActivityWebView while this screen stays open.
                            tvChildItemCategories.Click += delegate
                            {
                                if (SchoolUrl != "" && SchoolUrl != "Data not available")
                                {
                                    rlChildCategories.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                                    tvChildItemCategories.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                                    string categoryUrl = tvChildItemCategories.ContentDescription;
                                    Intent _Intent = new Intent(this, typeof(ActivityWebView));
                                    _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                    _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                    _Intent.PutExtra("MyData", categoryUrl);
                                    _Intent.PutExtra("SchoolUrlData", SchoolUrl);

                                    // The view Id doubles as the category id, so a row with Id 0
                                    // sends "0", the same value used for the school front page.
                                    string CategoryId = "0";
                                    if (tvChildItemCategories.Id != 0)
                                        CategoryId = tvChildItemCategories.Id.ToString();
                                    _Intent.PutExtra("CategoryId", CategoryId);


                                    // The activity is started through Application.Context, which
                                    // requires the NewTask flag.
                                    _Intent.SetFlags(ActivityFlags.NewTask);
                                    Application.Context.StartActivity(_Intent);
                                }
                            };
                        }

                    }
                    else
                    {
                        // Placeholder for a list that is empty or contains the "Empty" marker. Id
                        // 0 and an empty ContentDescription mark it as having no target, and no
                        // click handler is attached.
                        TableRow categoryRow = new TableRow(this);
                        categoryRow.ContentDescription = "trNavigationListSubChildsCategories";
                        categoryRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                        categoryRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                        categoryRow.AddView(rlChildCategories);
                        tableLayoutCategoriesList.AddView(categoryRow);
                    }
                }
                else
                {
                    // Placeholder for a null list, built the same way as the empty-list
                    // placeholder.
                    TableRow categoryRow = new TableRow(this);
                    categoryRow.ContentDescription = "trNavigationListSubChildsCategories";
                    categoryRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                    categoryRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                    categoryRow.AddView(rlChildCategories);
                    tableLayoutCategoriesList.AddView(categoryRow);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds the Favorites table from tbl_MobUserFavorites for this device and school. Each
        /// row opens its article or deletes it. A single "Empty" row appears when there are no
        /// rows, no table, a null result or any exception.
        /// </summary>
        private void ExpandableListDataFavorites()
        {
            TableLayout tableLayoutFavoritesList = (TableLayout)FindViewById(Resource.Id.mainContent1);
            // Old rows are removed first, so calling this again after a delete shows the current
            // database contents.
            tableLayoutFavoritesList.RemoveAllViews();
            try
            {
                System.Data.DataSet ds = new System.Data.DataSet();
                // GetRecord returns null on failure, which the branches below turn into the
                // placeholder row.
                ds = GetRecord(_DeviceId, SchoolUrl);
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            // Each iteration creates fresh views, and the handlers below capture
                            // them, so each Delete button removes its own row's favorite.
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                TableRow favoriteRow = new TableRow(this);
                                favoriteRow.ContentDescription = "trNavigationListSubChildsFavorites";
                                favoriteRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                                favoriteRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 0, Convert.ToInt32(pxFromDp(this, 1)));

                                RelativeLayout rlChildFavorites = new RelativeLayout(this);
                                rlChildFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                                TextView tvChildItemFavorites = new TextView(this);
                                tvChildItemFavorites.Gravity = GravityFlags.Left;
                                tvChildItemFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 4)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                                tvChildItemFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 170)));
                                // The favorite's database id becomes the view Id, which the
                                // RightOf rule below needs to position the Delete label. The id
                                // text must parse as an integer.
                                tvChildItemFavorites.Id = Convert.ToInt32(ds.Tables[0].Rows[i]["MobUserFavorites_ID"].ToString());
                                tvChildItemFavorites.TextSize = 17;
                                tvChildItemFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                                // The article URL is kept in ContentDescription on both views. The
                                // open and delete handlers read it back from there.
                                tvChildItemFavorites.ContentDescription = ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString();
                                tvChildItemFavorites.Text = CapitalizeFirstLetter(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString());
                                rlChildFavorites.AddView(tvChildItemFavorites);

                                // The red Delete label sits beside the title inside the same
                                // RelativeLayout.
                                TextView tvChildItemDeleteFavorites = new TextView(this);
                                tvChildItemDeleteFavorites.Gravity = GravityFlags.Center;
                                tvChildItemDeleteFavorites.SetPadding(Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 5)));
                                tvChildItemDeleteFavorites.SetWidth(Convert.ToInt32(pxFromDp(this, 70)));
                                tvChildItemDeleteFavorites.TextSize = 17;
                                tvChildItemDeleteFavorites.SetTextColor(Color.ParseColor("#a9a9b3"));
                                tvChildItemDeleteFavorites.SetBackgroundColor(Color.ParseColor("#ee2f29"));
                                tvChildItemDeleteFavorites.ContentDescription = ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString();
                                tvChildItemDeleteFavorites.Text = "Delete";
                                rlChildFavorites.AddView(tvChildItemDeleteFavorites);
                                favoriteRow.AddView(rlChildFavorites);
                                // The cast works only after AddView, because RelativeLayout gives
                                // a child added without parameters its own default
                                // RelativeLayout.LayoutParams.
                                RelativeLayout.LayoutParams FavLParams = (RelativeLayout.LayoutParams)tvChildItemDeleteFavorites.LayoutParameters;
                                FavLParams.AddRule(LayoutRules.RightOf, tvChildItemFavorites.Id);
                                FavLParams.AddRule(LayoutRules.CenterVertical);
                                tvChildItemDeleteFavorites.LayoutParameters = FavLParams;
                                tableLayoutFavoritesList.AddView(favoriteRow);



                                // Tapping the row opens the favorite article in ActivityWebView
                                // and finishes this screen.
                                rlChildFavorites.Click += delegate
                                {
                                    rlChildFavorites.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                                    tvChildItemFavorites.SetBackgroundResource(Resource.Color.homeListItemClickColor);

                                    string articleUrl = tvChildItemFavorites.ContentDescription;
                                    Intent _Intent = new Intent(this, typeof(ActivityWebView));
                                    _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                    _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                    _Intent.PutExtra("MyData", articleUrl);
                                    _Intent.PutExtra("SchoolUrlData", SchoolUrl);
                                    _Intent.SetFlags(ActivityFlags.NewTask);
                                    // The activity is started through Application.Context, which
                                    // is why the NewTask flag is set.
                                    this.Finish();
                                    Application.Context.StartActivity(_Intent);
                                };

                                // Deleting contacts the server, so DeleteData runs on a worker
                                // thread while the progress dialog blocks input.
                                tvChildItemDeleteFavorites.Click += delegate
                                {
                                    try
                                    {
                                        _progressDialog.Show();
                                        new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                        {
                                            int deleteResult = 0;
                                            deleteResult = DeleteData(tvChildItemDeleteFavorites.ContentDescription, _DeviceId, SchoolUrl);
                                            RunOnUiThread(() =>
                                            {
                                                // A positive count means a local row was removed, so
                                                // the table is rebuilt. A result of 0 only hides the
                                                // dialog, with no message.
                                                if (deleteResult > 0)
                                                {
                                                    ExpandableListDataFavorites();
                                                }
                                                else if (deleteResult == -1)
                                                {
                                                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                                    alert.SetTitle("Error");
                                                    alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                                    alert.SetCancelable(false);
                                                    alert.SetNegativeButton("OK", (senderAlert, args) =>
                                                    {
                                                    });
                                                    alert.Show();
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
                            // No favorites for this device and school: a single non-clickable
                            // "Empty" row with Id 0.
                            TableRow favoriteRow = new TableRow(this);
                            favoriteRow.ContentDescription = "trNavigationListSubChildsFavorites";
                            favoriteRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                            favoriteRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                            favoriteRow.AddView(rlChildFavorites);
                            tableLayoutFavoritesList.AddView(favoriteRow);
                        }
                    }
                    else
                    {
                        // Same placeholder when the query produced no table.
                        TableRow favoriteRow = new TableRow(this);
                        favoriteRow.ContentDescription = "trNavigationListSubChildsFavorites";
                        favoriteRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                        favoriteRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                        favoriteRow.AddView(rlChildFavorites);
                        tableLayoutFavoritesList.AddView(favoriteRow);
                    }
                }
                else
                {
                    // Same placeholder when GetRecord returned null because the query failed.
                    TableRow favoriteRow = new TableRow(this);
                    favoriteRow.ContentDescription = "trNavigationListSubChildsFavorites";
                    favoriteRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                    favoriteRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                    favoriteRow.AddView(rlChildFavorites);
                    tableLayoutFavoritesList.AddView(favoriteRow);
                }
            }
            catch (Exception ex)
            {
                // Same placeholder when building the rows threw, for example on an unparsable id.
                TableRow favoriteRow = new TableRow(this);
                favoriteRow.ContentDescription = "trNavigationListSubChildsFavorites";
                favoriteRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                favoriteRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 2)), 0, Convert.ToInt32(pxFromDp(this, 2)));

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

                favoriteRow.AddView(rlChildFavorites);
                tableLayoutFavoritesList.AddView(favoriteRow);
            }
        }

        /// <summary>
        /// Builds the header list (HOME, SETTINGS, FAVORITES, CATEGORIES) and maps each header to
        /// its children. The children are an empty list, six setting names, the favorites and the
        /// given categories.
        /// </summary>
        private void FnGetListData(List<string> lstCategories)
        {
            listDataHeader = new List<string>();
            listDataChild = new Dictionary<string, List<string>>();
            listDataHeader.Add("HOME");
            listDataHeader.Add("SETTINGS");
            listDataHeader.Add("FAVORITES");
            listDataHeader.Add("CATEGORIES");
            List<string> DummyHomePage = new List<string>();
            List<string> SettingList = new List<string>();
            SettingList.Add("Display Text Size");
            SettingList.Add("About");
            SettingList.Add("Share this App");
            SettingList.Add("Edit Notifications");
            SettingList.Add("Support");
            SettingList.Add("Reset Settings");
            List<string> FavList = new List<string>();
            try
            {
                System.Data.DataSet ds = new System.Data.DataSet();
                ds = GetRecord(_DeviceId, SchoolUrl);
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                // Favorites are encoded as "name*url", e.g. a row named "Open day"
                                // with URL X becomes "Open day*X".
                                FavList.Add(ds.Tables[0].Rows[i]["FavoriteArticleName"].ToString() + "*" + ds.Tables[0].Rows[i]["FavoriteArticleURL"].ToString());
                            }
                        }
                        else
                        {
                            FavList.Add("Empty");
                        }
                    }
                    else
                    {
                        // When the query returned null or no table, six numbered placeholder
                        // titles are used instead of real favorites.
                        FavList.Add("1. Title Name 1");
                        FavList.Add("2. Title Name 2");
                        FavList.Add("3. Title Name 3");
                        FavList.Add("4. Title Name 4");
                        FavList.Add("5. Title Name 5");
                        FavList.Add("6. Title Name 6");
                    }
                }
                else
                {
                    FavList.Add("1. Title Name 1");
                    FavList.Add("2. Title Name 2");
                    FavList.Add("3. Title Name 3");
                    FavList.Add("4. Title Name 4");
                    FavList.Add("5. Title Name 5");
                    FavList.Add("6. Title Name 6");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Keys come from the four distinct headers, so Dictionary.Add does not meet a
            // duplicate key.
            listDataChild.Add(listDataHeader[0], DummyHomePage);
            listDataChild.Add(listDataHeader[1], SettingList);
            listDataChild.Add(listDataHeader[2], FavList);
            listDataChild.Add(listDataHeader[3], lstCategories);
        }
        #endregion

        /// <summary>
        /// Back opens ActivityWebView on the school front page with CategoryId "0". The base method
        /// is not called, so this activity is not finished by the key press.
        /// </summary>
        public override void OnBackPressed()
        {
            string MyData = SchoolUrl;
            Intent _Intent = new Intent(this, typeof(ActivityWebView));
            _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
            _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
            _Intent.PutExtra("SchoolUrlData", MyData);
            _Intent.PutExtra("MyData", MyData);
            String CategoryId = "0";
            _Intent.PutExtra("CategoryId", CategoryId);
            // The new screen slides in from the right, the opposite of the Home transition.
            StartActivity(_Intent);
            this.OverridePendingTransition(Resource.Animation.in_from_right, Resource.Animation.out_to_left);
        }

        /// <summary>
        /// Reads all cached categories. Rows whose slug is 'campus' come first, followed by the
        /// rest. It returns null when the query fails.
        /// </summary>
        public System.Data.DataSet GetCategories()
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                var connectionString = "Data Source=" + dbPath;
                SqliteConnection conn = new SqliteConnection(connectionString);

                // Writes the connection object's text form to the console. It does not affect the
                // query.
                Console.WriteLine(conn);

                // UNION ALL keeps the two groups in order and does not remove duplicates.
                string sql = "SELECT * FROM tbl_Category where CategorySlug = 'campus' UNION ALL SELECT * FROM tbl_Category where CategorySlug <> 'campus'";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    // DbDataAdapter.Fill opens a closed connection for the query and closes it
                    // again afterwards.
                    da.Fill(ds);
                }
            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Downloads the category list, replaces tbl_Category with it, adds table rows for it and
        /// returns the non-hidden entries as "id~name*link". The caller must not be on the UI
        /// thread, because it blocks until the UI-thread part has finished.
        /// </summary>
        public List<string> SaveCategiesLocal(string url)
        {
            List<string> _ListCategary = new List<string>();
            // Set at the end of the UI-thread work, and WaitOne below releases the caller only
            // then.
            System.Threading.ManualResetEvent categoriesSaved = new System.Threading.ManualResetEvent(false);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                string str = "";
                using (var client = new SH101Settings.WebClientWithTimeout())
                {
                    try
                    {
                        // The download runs on its own thread with the client's timeout.
                        str = client.DownloadString(url);
                        // The reply is expected to be a JSON array and is wrapped as {"results":
                        // ...} so JSONObject can parse it. The parse result is discarded: it only
                        // checks that the text is valid.
                        str = "{\"results\":" + str + "}";
                        new JSONObject(str).GetJSONArray("results");
                    }
                    catch (Exception exe)
                    {
                        // A failed download or invalid JSON leaves str empty and makes the list
                        // the single "Empty" marker, which the categories table shows as a
                        // placeholder.
                        str = "";
                        _ListCategary.Add("Empty");
                    }
                }

                RunOnUiThread(() =>
                {
                    // The database and the table rows change only when the reply passed
                    // validation. Otherwise the cached categories are left untouched.
                    if (str != "")
                    {
                        JSONObject responseDataJObj = new JSONObject(str);
                        JSONArray responseArray = responseDataJObj.GetJSONArray("results");

                        using (var conn = new SqliteConnection("Data Source=" + dbPath))
                        {
                            conn.Open();
                            using (var cmd = new SqliteCommand(conn))
                            {
                                // The old categories are cleared and the file compacted before the
                                // transaction begins, because SQLite cannot VACUUM inside a
                                // transaction.
                                cmd.CommandText = "DELETE FROM tbl_Category; VACUUM;";
                                cmd.ExecuteNonQuery();

                                // All inserts share one transaction, committed after the loop.
                                using (var transaction = conn.BeginTransaction())
                                {
                                    // Rows are built here directly. ExpandableListBind later
                                    // rebuilds this table from the returned list.
                                    TableLayout tableLayoutCategoriesList = (TableLayout)FindViewById(Resource.Id.mainContent2);
                                    tableLayoutCategoriesList.RemoveAllViews();

                                    for (int i = 0; i < responseArray.Length(); i++)
                                    {
                                        try
                                        {
                                            // Each item must have id, name, link and slug. An item
                                            // missing one throws and is skipped by the catch's
                                            // continue, so the others are still saved.
                                            cmd.CommandText = "INSERT OR IGNORE INTO tbl_Category (CategoryID,CategoryNameLowerCase,CategoryName,CategoryUrl, CategorySlug) select @CategoryID,@CategoryNameLowerCase, @CategoryName, @CategoryUrl, @CategorySlug";
                                            cmd.Parameters.AddWithValue("@CategoryID", responseArray.GetJSONObject(i).GetString("id"));
                                            cmd.Parameters.AddWithValue("@CategoryNameLowerCase", responseArray.GetJSONObject(i).GetString("name").ToLower());
                                            cmd.Parameters.AddWithValue("@CategoryName", responseArray.GetJSONObject(i).GetString("name"));
                                            cmd.Parameters.AddWithValue("@CategoryUrl", responseArray.GetJSONObject(i).GetString("link"));
                                            cmd.Parameters.AddWithValue("@CategorySlug", responseArray.GetJSONObject(i).GetString("slug"));
                                            cmd.ExecuteNonQuery();

                                            // Same entry format as GetCategaryData, so
                                            // ExpandableListDataCategories can parse either
                                            // source.
                                            string categoryEntry = responseArray.GetJSONObject(i).GetString("id") + "~" + responseArray.GetJSONObject(i).GetString("name") + "*" + responseArray.GetJSONObject(i).GetString("link");
                                            List<string> _HideCatItems = new List<string>();
                                            _HideCatItems = _SH101Settings.GetListHidecategoryItems();
                                            // Every category is saved to the database, but names
                                            // on the hidden list, compared in lower case, are left
                                            // out of the returned list and the table.
                                            if (!_HideCatItems.Exists(x => x == responseArray.GetJSONObject(i).GetString("name").ToLower()))
                                            {
                                                _ListCategary.Add(categoryEntry);
                                                TableRow categoryRow = new TableRow(this);
                                                categoryRow.ContentDescription = "trNavigationListSubChildCategories";
                                                categoryRow.SetBackgroundResource(Resource.Drawable.homeListItemColorChild);
                                                categoryRow.SetPadding(0, Convert.ToInt32(pxFromDp(this, 0)), 1, Convert.ToInt32(pxFromDp(this, 2)));

                                                RelativeLayout rlChildCategories = new RelativeLayout(this);
                                                rlChildCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 3)), 0, 0, 0);

                                                TextView tvChildItemCategories = new TextView(this);
                                                tvChildItemCategories.Gravity = GravityFlags.Left;
                                                tvChildItemCategories.SetPadding(Convert.ToInt32(pxFromDp(this, 15)), Convert.ToInt32(pxFromDp(this, 5)), Convert.ToInt32(pxFromDp(this, 7)), Convert.ToInt32(pxFromDp(this, 5)));
                                                tvChildItemCategories.SetWidth(Convert.ToInt32(pxFromDp(this, 240)));
                                                tvChildItemCategories.TextSize = 17;
                                                tvChildItemCategories.SetTextColor(Color.ParseColor("#a9a9b3"));

                                                tvChildItemCategories.Id = System.Convert.ToInt32(responseArray.GetJSONObject(i).GetString("id"));
                                                tvChildItemCategories.Text = responseArray.GetJSONObject(i).GetString("name").Replace("&amp;", "&");
                                                tvChildItemCategories.ContentDescription = responseArray.GetJSONObject(i).GetString("link");
                                                rlChildCategories.AddView(tvChildItemCategories);

                                                categoryRow.AddView(rlChildCategories);
                                                tableLayoutCategoriesList.AddView(categoryRow);

                                                tvChildItemCategories.Click += delegate
                                                {
                                                    if (SchoolUrl != "" && SchoolUrl != "Data not available")
                                                    {
                                                        rlChildCategories.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                                                        tvChildItemCategories.SetBackgroundResource(Resource.Color.homeListItemClickColor);
                                                        string categoryUrl = tvChildItemCategories.ContentDescription;
                                                        Intent _Intent = new Intent(this, typeof(ActivityWebView));
                                                        _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                                        _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                                        _Intent.PutExtra("MyData", categoryUrl);
                                                        _Intent.PutExtra("SchoolUrlData", SchoolUrl);

                                                        string CategoryId = "0";
                                                        if (tvChildItemCategories.Id != 0)
                                                            CategoryId = tvChildItemCategories.Id.ToString();
                                                        _Intent.PutExtra("CategoryId", CategoryId);


                                                        _Intent.SetFlags(ActivityFlags.NewTask);
                                                        Application.Context.StartActivity(_Intent);
                                                    }
                                                };
                                            }
                                        }
                                        catch (Exception _ee) { continue; }
                                    }
                                    // Commit after the loop makes all inserted rows visible
                                    // together.
                                    transaction.Commit();
                                }
                            }
                            conn.Close();
                        }
                    }

                    // This runs on the failure path too, so the spinner stops and the event is set
                    // whether or not the download succeeded.
                    refresher.Refreshing = false;
                    categoriesSaved.Set();
                });

            })).Start();
            // The calling worker thread waits here until the UI thread has run the block above.
            categoriesSaved.WaitOne();
            return _ListCategary;
        }

        /// <summary>
        /// Returns categories as "id~name*link", preferring the local tbl_Category cache. It
        /// downloads from url only when the cache query fails, returns no table or returns no rows.
        /// Hidden categories are filtered out either way.
        /// </summary>
        private List<string> GetCategaryData(string url)
        {
            List<string> _ListCategary = new List<string>();
            System.Data.DataSet ds = new System.Data.DataSet();
            // A null result means the query failed, for example because the table does not exist
            // yet.
            ds = GetCategories();
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    // Note that an empty result after filtering does not trigger a download. Only
                    // an empty table does.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            List<string> _HideCatItems = new List<string>();
                            _HideCatItems = _SH101Settings.GetListHidecategoryItems();
                            // The stored lower-case name is lowered again and compared with the
                            // hidden-category list, matching the check in SaveCategiesLocal.
                            if (!_HideCatItems.Exists(x => x == ds.Tables[0].Rows[i]["CategoryNameLowerCase"].ToString().ToLower()))
                            {
                                _ListCategary.Add(ds.Tables[0].Rows[i]["CategoryID"].ToString() + "~" + ds.Tables[0].Rows[i]["CategoryName"].ToString() + "*" + ds.Tables[0].Rows[i]["CategoryUrl"].ToString());
                            }
                        }
                    }
                    else
                    {
                        // On a first run tbl_Category is empty, so this branch downloads and saves
                        // the list.
                        _ListCategary = new List<string>();
                        _ListCategary = SaveCategiesLocal(url);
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
        /// Selects this device's favorites for one school from tbl_MobUserFavorites. It returns
        /// null on any failure.
        /// </summary>
        public System.Data.DataSet GetRecord(string DeviceId, string SchoolURL)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                var connectionString = "Data Source=" + dbPath;
                SqliteConnection conn = new SqliteConnection(connectionString);

                Console.WriteLine(conn);

                // Both device and school must match, so favorites saved for another school are not
                // listed.
                string sql = "SELECT * FROM tbl_MobUserFavorites WHERE IMEI = @IMEI and SchoolURL = @SchoolURL";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Reads this device's profile row from tbl_MobUserProfile. It returns null on any failure.
        /// OnCreate uses its DisplayTextSize column.
        /// </summary>
        public System.Data.DataSet GetFontSizeRecord(string DeviceId)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                var connectionString = "Data Source=" + dbPath;
                SqliteConnection conn = new SqliteConnection(connectionString);

                Console.WriteLine(conn);

                // InsertMobUserProfile's upsert keeps the device's values in one row.
                string sql = "SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Registers the "don't allow" choice on the server with an empty FCM key. Locally it
        /// clears stored push notifications and upserts the school's notification row. It returns
        /// the affected-row count, -1 on connect, timeout or name-resolution failure, and 0
        /// otherwise.
        /// </summary>
        public int InsertMobUserNotificationDontAllow(string IMEI, string SchoolURL, int IsNotification, int Active)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    // The school URL is escaped because it is a URL inside the query string, and
                    // FCMREGKEY is sent empty.
                    string url = _SH101Settings.InsertUserNotificationUrl + "?IMEI=" + IMEI + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolURL) + "&IsNotification=" + IsNotification.ToString() + "&Active=" + Active.ToString() + "&FCMREGKEY=" + "" + "&AppID=" + _SH101Settings.AppId + "&AppType=" + _SH101Settings.AppType;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            // Same reply classification as the other server helpers.
            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    //create DB Connection
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // The upsert keyed by device and school creates the row if needed and sets
                    // both flags. The third statement then clears Active on the device's other
                    // schools, so with Active 1 this school is the device's only active one.
                    string stm = "INSERT OR IGNORE INTO tbl_MobUserNotification (IMEI,SchoolURL,IsNotification, Active) select @IMEI, @SchoolURL, @IsNotification, @Active WHERE NOT EXISTS (SELECT * FROM tbl_MobUserNotification WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL); Update tbl_MobUserNotification SET IsNotification = @IsNotification, Active = @Active  WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL; Update tbl_MobUserNotification SET Active = 0 WHERE IMEI = @IMEI AND SchoolURL != @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    // Both push-notification tables are emptied before the new choice is stored.
                    // This runs only after the server accepted the choice.
                    cmd.CommandText = "DELETE FROM tbl_PushNotificationStatus;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM tbl_PushNotification;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = stm;
                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    cmd.Parameters.AddWithValue("@IsNotification", IsNotification);
                    cmd.Parameters.AddWithValue("@Active", Active);
                    // The command still carries the two DELETE statements' connection. Only this
                    // last text uses the four parameters.
                    result = cmd.ExecuteNonQuery();
                    conn.Close();

                }
                catch (Exception e)
                {
                    result = 0;
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }

            }
            else
            {
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }
            return result;
        }

        /// <summary>
        /// Registers the "allow" choice on the server together with the stored FCM token, then
        /// upserts the school's notification row locally. It returns the affected-row count, -1 on
        /// connect, timeout or name-resolution failure, and 0 otherwise.
        /// </summary>
        public int InsertMobUserNotificationAllow(string IMEI, string SchoolURL, int IsNotification, int Active)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    // The token comes from the private "fcm_token" preferences under "fcm_key".
                    // When it is absent, an empty key is sent.
                    string _Token = "";
                    var prefs = Android.App.Application.Context.GetSharedPreferences("fcm_token", Android.Content.FileCreationMode.Private);
                    if (!prefs.Contains("fcm_key"))
                    {
                        _Token = "";
                    }
                    else
                    {
                        _Token = prefs.GetString("fcm_key", "");
                    }

                    // The token is appended without escaping. Only the school URL is escaped.
                    string url = _SH101Settings.InsertUserNotificationUrl + "?IMEI=" + IMEI + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolURL) + "&IsNotification=" + IsNotification.ToString() + "&Active=" + Active.ToString() + "&FCMREGKEY=" + _Token + "&AppID=" + _SH101Settings.AppId + "&AppType=" + _SH101Settings.AppType;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            // Same reply classification as the other server helpers.
            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    //create DB Connection
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // Same upsert and deactivation of other schools as the Don't Allow path. Here
                    // the push-notification tables are left as they are.
                    string stm = "INSERT OR IGNORE INTO tbl_MobUserNotification (IMEI,SchoolURL,IsNotification, Active) select @IMEI, @SchoolURL, @IsNotification, @Active WHERE NOT EXISTS (SELECT * FROM tbl_MobUserNotification WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL); Update tbl_MobUserNotification SET IsNotification = @IsNotification, Active = @Active  WHERE IMEI = @IMEI AND SchoolURL = @SchoolURL; Update tbl_MobUserNotification SET Active = 0 WHERE IMEI = @IMEI AND SchoolURL != @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = stm;
                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    cmd.Parameters.AddWithValue("@IsNotification", IsNotification);
                    cmd.Parameters.AddWithValue("@Active", Active);
                    result = cmd.ExecuteNonQuery();
                    conn.Close();

                }
                catch (Exception e)
                {
                    result = 0;
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }

            }
            else
            {
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }
            return result;
        }

        /// <summary>
        /// Deletes the topic selections of a notification row, first on the server and then
        /// locally. The server call uses the SchoolUrl field for the school. It returns the number
        /// of local rows deleted, -1 on connect, timeout or name-resolution failure, and 0
        /// otherwise.
        /// </summary>
        public int DeleteMobUserNotificationCategories(int MobUserNotificationId, string _DeviceId)
        {
            int result = 0;
            string Return = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    // The id and device go in the query string as they are, and the school URL is
                    // escaped.
                    string url = _SH101Settings.DeleteUserNotificationCategoryUrl + "?_MobUserNotification_ID=" + MobUserNotificationId.ToString() + "&IMEI=" + _DeviceId + "&SchoolURL=" + System.Uri.EscapeDataString(SchoolUrl) + "&AppID=" + _SH101Settings.AppId;
                    Return = client.UploadString(url, "POST", "");
                }
                catch (WebException exception)
                {
                    if (exception.Status.ToString() == "ConnectFailure")
                    {
                        Return = "ConnectFailure";
                    }
                    else if (exception.Status.ToString() == "Timeout")
                    {
                        Return = "Timeout";
                    }
                    else if (exception.Status.ToString() == "NameResolutionFailure")
                    {
                        Return = "NameResolutionFailure";
                    }
                    else
                    {
                        Return = "";
                    }
                }
                catch (Exception e)
                {
                    Return = "";
                }
            }


            if (Return != "" && Return != "0" && Return != "ConnectFailure" && Return != "Timeout" && Return != "NameResolutionFailure")
            {
                SqliteConnection conn = null;
                try
                {
                    //create DB Connection
                    conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    // Locally only the notification id is used, deleting every category row linked
                    // to it.
                    string stm = "DELETE FROM tbl_MobUserNotificationCategory WHERE MobUserNotification_ID = @MobUserNotification_ID";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = stm;
                    cmd.Parameters.AddWithValue("@MobUserNotification_ID", MobUserNotificationId);
                    result = cmd.ExecuteNonQuery();
                    conn.Close();

                }
                catch (Exception e)
                {
                    result = 0;
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }

            }
            else
            {
                if (Return != "" && Return != "0")
                    result = -1;
                else
                    result = 0;
            }
            return result;
        }

        /// <summary>
        /// Selects the device's notification rows with Active = 1. Callers read the first row's
        /// MobUserNotification_ID. It returns null on any failure.
        /// </summary>
        public System.Data.DataSet GetMobUserNotificationId(string DeviceId)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                var connectionString = "Data Source=" + dbPath;
                SqliteConnection conn = new SqliteConnection(connectionString);

                Console.WriteLine(conn);

                // The upserts deactivate other schools, so for a device that has made a choice
                // this normally returns that school's row.
                string sql = "SELECT * FROM tbl_MobUserNotification Where IMEI =@IMEI AND Active = 1";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    SqliteDataAdapter da = new SqliteDataAdapter(cmd);
                    da.Fill(ds);
                }
            }
            catch (Exception e)
            {
                ds = null;
            }
            return ds;
        }

        /// <summary>
        /// Empty; the call in OnCreate has no effect.
        /// </summary>
        private void TextSizesHolder()
        {
        }

        /// <summary>
        /// Handles Don't Allow. It finds the active notification row, deletes its topic selections
        /// on the server and locally, then records IsNotification 0 with Active 1. Each server step
        /// runs on its own worker thread, with results passed back through UI-thread callbacks.
        /// </summary>
        private void DontAllow()
        {
            // Taps are ignored while another notification action is running. Each exit path below
            // resets the guard.
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;
                refresher.Refreshing = false;
                _progressDialog.Show();
                System.Data.DataSet ds = new System.Data.DataSet();
                // The lookup runs on the UI thread, before any network work starts.
                ds = GetMobUserNotificationId(_DeviceId);
                int j = 0;
                int d = 0;

                try
                {
                    if (ds != null)
                    {
                        if (ds.Tables.Count > 0)
                        {
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                // Only the first active row is used.
                                MobUserNotification_ID = Convert.ToInt32(ds.Tables[0].Rows[0]["MobUserNotification_ID"].ToString());
                            }
                        }
                    }
                }
                catch (Exception _xx)
                {
                    _progressDialog.Hide();
                    MobUserNotification_ID = 0;
                    CheckItemClick = 0;
                    refresher.Refreshing = false;
                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                    alert.SetTitle("Error");
                    alert.SetMessage("Try again");
                    alert.SetCancelable(false);
                    alert.SetNegativeButton("OK", (senderAlert, args) =>
                    {

                    });
                    alert.Show();
                }

                // Without an active notification row, there is nothing to clear, and the user gets
                // a "Try again" alert.
                if (MobUserNotification_ID != 0)
                {
                    // The category deletion needs the network, so it runs off the UI thread.
                    new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                    {
                        if (MobUserNotification_ID != 0)
                        {
                            j = DeleteMobUserNotificationCategories(MobUserNotification_ID, _DeviceId);
                        }

                        RunOnUiThread(() =>
                        {
                            // Only a network failure (-1) stops the chain. Results of 0 or more
                            // still go on to record the Don't Allow choice.
                            if (j != -1)
                            {
                                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                                {
                                    if (j == -1)
                                        d = 0;
                                    else
                                        d = InsertMobUserNotificationDontAllow(_DeviceId, SchoolUrl, 0, 1);

                                    RunOnUiThread(() =>
                                    {
                                        // Success shows nothing further. Network failure gets the
                                        // connectivity alert, and any other failure a toast.
                                        if (d > 0)
                                        {
                                        }
                                        else if (d == -1)
                                        {
                                            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                            alert.SetTitle("Error");
                                            alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                            alert.SetCancelable(false);
                                            alert.SetNegativeButton("OK", (senderAlert, args) =>
                                            {

                                            });
                                            alert.Show();
                                        }
                                        else
                                            Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                        CheckItemClick = 0;

                                        _progressDialog.Hide();
                                    });
                                })).Start();
                            }
                            else
                            {
                                _progressDialog.Hide();
                                MobUserNotification_ID = 0;
                                CheckItemClick = 0;
                                refresher.Refreshing = false;
                                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                alert.SetTitle("Error");
                                alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                alert.SetCancelable(false);
                                alert.SetNegativeButton("OK", (senderAlert, args) =>
                                {

                                });
                                alert.Show();
                            }
                        });
                    })).Start();
                }
                else
                {
                    // No active row was found, so everything is reset and the user is asked to try
                    // again.
                    _progressDialog.Hide();
                    MobUserNotification_ID = 0;
                    CheckItemClick = 0;
                    refresher.Refreshing = false;
                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                    alert.SetTitle("Error");
                    alert.SetMessage("Try again");
                    alert.SetCancelable(false);
                    alert.SetNegativeButton("OK", (senderAlert, args) =>
                    {

                    });
                    alert.Show();
                }

            }
        }

        /// <summary>
        /// Handles Allow. It records IsNotification 1 with Active 1 on the server and locally, then
        /// opens ActivityNotificationTopics with the active row's id so topics can be chosen.
        /// Failures show an alert or a toast.
        /// </summary>
        private void Allow()
        {
            if (CheckItemClick == 0)
            {
                CheckItemClick = 1;
                refresher.Refreshing = false;
                _progressDialog.Show();
                // The server call runs on a worker thread, and its result code is handled on the
                // UI thread.
                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    int d = 0;
                    d = InsertMobUserNotificationAllow(_DeviceId, SchoolUrl, 1, 1);

                    RunOnUiThread(() =>
                    {
                        try
                        {
                            // Any positive count is success. If the active row then cannot be
                            // read, no screen opens and no message is shown.
                            if (d > 0)
                            {
                                System.Data.DataSet ds = new System.Data.DataSet();
                                // The row just upserted is active, so this lookup finds the id the
                                // topics screen needs.
                                ds = GetMobUserNotificationId(_DeviceId);
                                if (ds != null)
                                {
                                    if (ds.Tables.Count > 0)
                                    {
                                        if (ds.Tables[0].Rows.Count > 0)
                                        {
                                            try
                                            {
                                                string MyData = SchoolUrl;
                                                // This screen is not finished, so Back from the
                                                // topics screen can return here.
                                                Intent _Intent = new Intent(this, typeof(ActivityNotificationTopics));
                                                _Intent.PutExtra("DisplayTextSize", DisplayTextSize);
                                                _Intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                                                _Intent.PutExtra("SchoolUrlData", MyData);
                                                _Intent.PutExtra("MyData", MyData);
                                                // The id is passed as a string extra.
                                                string MobUserNotificationId = ds.Tables[0].Rows[0]["MobUserNotification_ID"].ToString();
                                                _Intent.PutExtra("MobUserNotification_ID", MobUserNotificationId);
                                                StartActivity(_Intent);
                                            }
                                            catch (Exception _x)
                                            {
                                                if (_x.Message == "Error: ConnectFailure (Network is unreachable)")
                                                {
                                                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                                    alert.SetTitle("Error");
                                                    alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                                    alert.SetCancelable(false);
                                                    alert.SetNegativeButton("OK", (senderAlert, args) =>
                                                    {
                                                    });
                                                    alert.Show();
                                                }
                                                else
                                                    Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                                            }
                                        }
                                    }
                                }

                            }
                            else if (d == -1)
                            {
                                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                alert.SetTitle("Error");
                                alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                alert.SetCancelable(false);
                                alert.SetNegativeButton("OK", (senderAlert, args) =>
                                {

                                });
                                alert.Show();
                            }
                            else
                                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message == "Error: ConnectFailure (Network is unreachable)")
                            {
                                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                                alert.SetTitle("Error");
                                alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                alert.SetCancelable(false);
                                alert.SetNegativeButton("OK", (senderAlert, args) =>
                                {
                                });
                                alert.Show();
                            }
                            else
                                Toast.MakeText(this, "Error : Try again", ToastLength.Short).Show();
                        }
                        // Reached after every branch of the callback, so later notification taps
                        // are accepted again and the dialog is hidden.
                        CheckItemClick = 0;

                        _progressDialog.Hide();
                    });
                })).Start();
            }
        }
    }
}
