/*
 * Drives an expandable list of header groups and string children, where each child row's layout
 * and tap behaviour depend on its header and its exact text. Taps on child rows open other
 * activities, start a share chooser, or run a confirmed reset. The text size seek bar, the auto
 * refresh switch and the favorite delete label each post to a server on a background thread. When
 * the reply counts as success, the change is mirrored in a local SQLite database, and the outcome
 * is reported back on the UI thread. DisplayTextSize and IsAutoRefresh come from the profile
 * DataSet at construction and are forwarded to ActivityWebView. The server helpers share one
 * result code: a positive count means success, -1 means a connection failure, timeout or name
 * resolution failure, and 0 means any other failure.
 */
using Android.OS;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using System;
using System.Net;
using Infteh;
using Android.Content.Res;
using System.Data;
using Android.Runtime;
using Android.Graphics;
using Android.Support.V7.Widget;

namespace SOLRANOR
{
    /// <summary>
    /// Child strings carry data in a per-group format. FAVORITES entries are "title*url" or the
    /// placeholder "Empty". CATEGORIES entries are "id~title*url" or "Empty". SETTINGS entries are
    /// matched against fixed labels. Every header in _listDataHeader must also be a key in
    /// _listDataChild, because the count and child lookups index the dictionary with no check.
    /// </summary>
    public class ExpandableListAdapter : BaseExpandableListAdapter
    {
        /// <summary>
        /// Used to inflate layouts, build dialogs and marshal work back with RunOnUiThread. It is
        /// also finished before most navigations, and cast to concrete activity types when its
        /// runtime type matches.
        /// </summary>
        private Activity _context;
        private List<string> _listDataHeader; // header titles
        // child data in format of header title, child title
        private Dictionary<string, List<string>> _listDataChild;
        /// <summary>
        /// Path of the SQLite file that holds the profile and favorites tables. ResetMobUser
        /// deletes this whole file.
        /// </summary>
        private string _dbpath = "";
        /// <summary>
        /// An empty string or "Data not available" is treated as "no school selected". That state
        /// blocks Edit Notifications, Reset Settings and category taps, and makes every CATEGORIES
        /// row read "Empty". A successful ResetMobUser clears this field.
        /// </summary>
        private string _SchoolUrl = "";
        private string _DeviceId = "";
        /// <summary>
        /// Holds one of the labels in list, from "-2" to "4". It stays "0" when the profile DataSet
        /// has no usable row, and the seek bar handler overwrites it.
        /// </summary>
        private string DisplayTextSize = "0";
        /// <summary>
        /// Read with Convert.ToInt32 and then Convert.ToBoolean, so "0" gives false and any other
        /// integer string gives true.
        /// </summary>
        private string IsAutoRefresh = "0";
        /// <summary>
        /// Last auto refresh state the switch handler acted on. It starts false, so the first
        /// change to checked triggers a server call but a change to unchecked does not.
        /// </summary>
        private bool CheckOnOffValue;
        private ProgressDialog _progressDialog;
        /// <summary>
        /// Overwritten on every GetChildView call, so this field and seekBarTextSize refer to the
        /// controls of whichever child view was built last. Both change handlers read these fields
        /// rather than the sender.
        /// </summary>
        private Android.Support.V7.Widget.SwitchCompat swchAutoRefresh;
        private DataSet _UserProfileDS = new DataSet();
        private ComboSeekBar seekBarTextSize;
        private SH101Settings _SH101Settings = new SH101Settings();
        private List<Android.Widget.TextView> _TextViewsList = new List<Android.Widget.TextView>();
        
        /// <summary>
        /// Seek bar labels in index order, so index = value + 2; for example, value "1" sits at
        /// index 3.
        /// </summary>
        List<string> list = new List<string>();

        /// <summary>
        /// The list, dictionary and DataSet arguments are stored by reference, so removals made
        /// here (such as a deleted favorite) are visible to the caller.
        /// </summary>
        public ExpandableListAdapter(Activity context, List<string> listDataHeader,
        Dictionary<string, List<string>> listChildData, string dbpath, string SchoolUrl, string DeviceId, DataSet UserProfileDS, List<Android.Widget.TextView> TextViewsList, ProgressDialog progressDialog)
        {
            _context = context;
            _listDataHeader = listDataHeader;
            _listDataChild = listChildData;
            _dbpath = dbpath;
            _SchoolUrl = SchoolUrl;
            _DeviceId = DeviceId;
            _UserProfileDS = UserProfileDS;
            _TextViewsList = TextViewsList;
            _progressDialog = progressDialog;
            list.Add("-2"); //1
            list.Add("-1");//2
            list.Add("0");//3
            list.Add("1");//4
            list.Add("2");//5
            list.Add("3");//6
            list.Add("4");//7
            // Must run after _UserProfileDS is assigned. It fills DisplayTextSize and
            // IsAutoRefresh before any child view is built.
            CheckDisplaySize();
        }
        /// <summary>
        /// Copies DisplayTextSize and IsAutoRefresh from the first row of the first table as
        /// strings. Any exception, such as a missing column, is swallowed, and the "0" defaults
        /// stay in place.
        /// </summary>
        public void CheckDisplaySize()
        {
            try
            {
                if (_UserProfileDS != null && _UserProfileDS.Tables.Count > 0)
                {
                    if (_UserProfileDS.Tables[0].Rows.Count > 0)
                    {
                        DisplayTextSize = _UserProfileDS.Tables[0].Rows[0]["DisplayTextSize"].ToString();
                        IsAutoRefresh = _UserProfileDS.Tables[0].Rows[0]["IsAutoRefresh"].ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up the header string for the group, then indexes that header's child list. The
        /// string returned converts implicitly to a Java object, and GetChildView casts it back.
        /// </summary>
        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            return _listDataChild[_listDataHeader[groupPosition]][childPosition];
        }

        /// <summary>
        /// Positions double as ids, which matches HasStableIds returning false.
        /// </summary>
        public override long GetChildId(int groupPosition, int childPosition)
        {
            return childPosition;
        }
        /// <summary>
        /// Upper-cases only the first character and leaves the rest unchanged. Null and empty
        /// strings come back as they were.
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
            else
            {
                // Remove(1) keeps only the first character, so "news" becomes "N" + "ews" =
                // "News".
                return s.Remove(1).ToUpper() + s.Substring(1);
            }
        }
        private int ConvertPixelsToDp(float pixelValue)
        {
            // Divides by the screen density and truncates toward zero. For example, 25 at density
            // 3.0 gives 8.33, returned as 8.
            return (int)((pixelValue) / _context.Resources.DisplayMetrics.Density);
        }
        /// <summary>
        /// Parses the child string for its group, shows or hides the seek bar, switch and delete
        /// label, and sets padding and margins. It then wires the row's click behaviour. The
        /// possibly rewritten childText and url are captured by the click delegate.
        /// </summary>
        public override Android.Views.View GetChildView(int groupPosition, int childPosition,
           bool isLastChild, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            string url = "";
            var childText = (string)GetChild(groupPosition, childPosition);
            string headerTitle = (string)GetGroup(groupPosition);

            // A fresh view is inflated on every call and the passed convertView is ignored. The
            // handlers attached below therefore go onto new controls each time and never pile up
            // on a recycled row.
            convertView = _context.LayoutInflater.Inflate(Resource.Layout.ListItem, null);

            var rlListChild = (RelativeLayout)convertView.FindViewById(Resource.Id.rlListChild);

            var txtListChild = (TextView)convertView.FindViewById(Resource.Id.txtListChild);
            var LblListItemDelete = (TextView)convertView.FindViewById(Resource.Id.LblListItemDelete);

            // The seek bar gets the seven labels on every build. Its Progress is set before
            // ProgressChanged is subscribed, so the initial position does not trigger a server
            // call.
            seekBarTextSize = (ComboSeekBar)convertView.FindViewById(Resource.Id.seekBarTextSize);
            seekBarTextSize.SetAdapter(list);
            seekBarTextSize.SetColor(Color.ParseColor("#28b7ea"));
            seekBarTextSize.SetBackgroundResource(Resource.Color.black);
            swchAutoRefresh = (Android.Support.V7.Widget.SwitchCompat)convertView.FindViewById(Resource.Id.swchAutoRefresh);
            // The layout params object is mutated in place, so the margin changes below take
            // effect without reassigning LayoutParameters.
            RelativeLayout.LayoutParams txtListChildLayoutParams = (RelativeLayout.LayoutParams)txtListChild.LayoutParameters;

            switch (headerTitle)
            {
                case "HOME":
                    seekBarTextSize.Visibility = ViewStates.Gone;
                    swchAutoRefresh.Visibility = ViewStates.Gone;
                    LblListItemDelete.Visibility = ViewStates.Gone;
                    txtListChild.SetPadding(40, 15, 7, 15);
                    txtListChildLayoutParams.LeftMargin = 100;
                    txtListChildLayoutParams.TopMargin = 0;
                    break;
                case "SETTINGS":
                    // Only the "Display Text Size" row shows the seek bar, and the switch stays
                    // hidden on that row as well.
                    if (headerTitle == "SETTINGS" && childText == "Display Text Size")
                    {
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        seekBarTextSize.Visibility = ViewStates.Visible;
                        swchAutoRefresh.Visibility = ViewStates.Gone;
                        rlListChild.SetPadding(3, 0, 0,25);
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = 0;

                        try
                        {
                            // FindIndex returns the label's index, so "1" gives 3; a value not in
                            // list gives -1.
                            seekBarTextSize.Progress = list.FindIndex(x => x == DisplayTextSize);
                            // "1" converts to 1 and then to true. A non-numeric value throws and
                            // is caught, leaving the switch as inflated.
                            swchAutoRefresh.Checked = Convert.ToBoolean(Convert.ToInt32(IsAutoRefresh));
                        }
                        catch (Exception)
                        {

                        }
                        
                        txtListChild.Clickable = false;
                    }
                    else 
                    {
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        seekBarTextSize.Visibility = ViewStates.Gone;
                        swchAutoRefresh.Visibility = ViewStates.Gone;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = 0;
                        txtListChildLayoutParams.TopMargin = 0;
                        txtListChild.Clickable = true;
                    }
                    break;
                case "FAVORITES":
                    seekBarTextSize.Visibility = ViewStates.Gone;
                    swchAutoRefresh.Visibility = ViewStates.Gone;
                    // "Empty" is the placeholder row when no favorites exist. It gets no delete
                    // label and does nothing when tapped.
                    if (childText != "" && childText == "Empty")
                    {
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = 0;
                        txtListChildLayoutParams.TopMargin = 0;
                    }
                    else if (childText != "" && childText != "Empty")
                    {
                        // Any non-empty entry other than "Empty" must contain a '*'; without one,
                        // indexing [1] throws. For example, "budget news*page-7" gives text
                        // "budget news" and url "page-7".
                        char[] separatorstr = { '*', };
                        string[] strSplitArr = childText.Split(separatorstr);
                        childText = strSplitArr[0];
                        url = strSplitArr[1];

                        LblListItemDelete.Visibility = ViewStates.Visible;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = 0;
                        txtListChildLayoutParams.TopMargin = 0;
                        // The delete label stores "title*url", which LblListItemDelete_Click
                        // splits and uses as the key to remove. It is set before capitalizing, so
                        // it keeps the original text.
                        LblListItemDelete.ContentDescription = childText + "*" + url;
                        childText = CapitalizeFirstLetter(childText);
                    }
                    break;
                case "CATEGORIES":
                    // With no school selected, every category row is forced to "Empty", so the
                    // following check also takes its Empty branch.
                    if (_SchoolUrl == "" || _SchoolUrl == "Data not available")
                    {
                        childText = "Empty";
                        seekBarTextSize.Visibility = ViewStates.Gone;
                        swchAutoRefresh.Visibility = ViewStates.Gone;
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        // The margin is the converted value; at density 2.0, 25 becomes 12.
                        txtListChildLayoutParams.LeftMargin = ConvertPixelsToDp(25f);
                        txtListChildLayoutParams.TopMargin = 0;
                    }
                    if (childText == "Empty")
                    {
                        childText = "Empty";
                        seekBarTextSize.Visibility = ViewStates.Gone;
                        swchAutoRefresh.Visibility = ViewStates.Gone;
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = ConvertPixelsToDp(25f);
                        txtListChildLayoutParams.TopMargin = 0;
                    }
                    else
                    {
                        // For "12~Sports &amp; Games*sports-page", the id "12" goes into
                        // ContentDescription, the text becomes "Sports & Games" and the url
                        // becomes "sports-page". Only the id part is trimmed.
                        char[] separatorCategoryStr = { '~', };
                        string[] strCategorySplitArr = childText.Split(separatorCategoryStr);
                        txtListChild.ContentDescription = strCategorySplitArr[0].Trim();
                        char[] separatorstr = { '*', };
                        string[] strSplitArr = strCategorySplitArr[1].Split(separatorstr);
                        childText = strSplitArr[0].Replace("&amp;","&");
                        url = strSplitArr[1];
                        seekBarTextSize.Visibility = ViewStates.Gone;
                        swchAutoRefresh.Visibility = ViewStates.Gone;
                        LblListItemDelete.Visibility = ViewStates.Gone;
                        txtListChild.SetPadding(40, 15, 7, 15);
                        txtListChildLayoutParams.LeftMargin = ConvertPixelsToDp(25f);
                        txtListChildLayoutParams.TopMargin = 0;
                    }
                    break;
                default:
                    seekBarTextSize.Visibility = ViewStates.Gone;
                    swchAutoRefresh.Visibility = ViewStates.Gone;
                    LblListItemDelete.Visibility = ViewStates.Gone;
                    txtListChild.SetPadding(40, 15, 7, 15);
                    txtListChildLayoutParams.LeftMargin = 100;
                    txtListChildLayoutParams.TopMargin = 0;
                    break;
            }
            // Runs on tap with the headerTitle, childText and url values left by the switch above.
            // Those values pick one action; an unmatched child does nothing.
            txtListChild.Click += delegate
            {
                if (headerTitle == "SETTINGS")
                {
                    
                    if (childText != "" && childText == "Edit Notifications")
                    {
                        // The highlight colour is applied before navigating or alerting. The
                        // alert's OK button restores black.
                        if (_SchoolUrl != "" && _SchoolUrl != "Data not available")
                        {
                            rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            // The school URL travels as "MyData". NewTask is set because the
                            // activity is started from the application context rather than from an
                            // activity, and the current activity is finished first.
                            Intent intent = new Intent(_context, typeof(ActivityNotification));
                            intent.PutExtra("MyData", _SchoolUrl);
                            intent.SetFlags(ActivityFlags.NewTask);
                            _context.Finish();
                            Android.App.Application.Context.StartActivity(intent);
                        }
                        else
                        {
                            rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                            alert.SetTitle("Alert");
                            alert.SetMessage("Select school first");
                            alert.SetCancelable(false);
                            alert.SetPositiveButton("OK", delegate
                            {
                                rlListChild.SetBackgroundResource(Resource.Color.black);
                                txtListChild.SetBackgroundResource(Resource.Color.black);
                            });
                            alert.Show();
                        }
                    }
                    else if (childText != "" && childText == "Share this App")
                    {
                        // Subject and text come from SH101Settings. Android shows a chooser titled
                        // "Share via".
                        string strSubject = "";
                        strSubject = _SH101Settings.AppSharingTitle;
                        Intent shareIntent = new Intent(Intent.ActionSend);
                        shareIntent.SetType("text/plain");
                        string strMessage = _SH101Settings.AppSharingLink;
                        shareIntent.PutExtra(Intent.ExtraSubject, strSubject);
                        shareIntent.PutExtra(Intent.ExtraText, strMessage);
                        var chooserIntent = Intent.CreateChooser(shareIntent, "Share via");
                        chooserIntent.SetFlags(ActivityFlags.NewTask);
                        Android.App.Application.Context.StartActivity(chooserIntent);
                        // Hides the shared progress dialog in case it is showing; this branch
                        // never shows it.
                        _progressDialog.Hide();
                    }
                    else if (childText != "" && childText == "About")
                    {
                        rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        Intent intent = new Intent(_context, typeof(ActivityAbout));
                        intent.PutExtra("MyData", _SchoolUrl);
                        intent.SetFlags(ActivityFlags.NewTask);
                        _context.Finish();
                        Android.App.Application.Context.StartActivity(intent);
                    }
                    else if (childText != "" && childText == "Support")
                    {
                        rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        Intent intent = new Intent(_context, typeof(ActivitySpport));
                        intent.PutExtra("MyData", _SchoolUrl);
                        intent.SetFlags(ActivityFlags.NewTask);
                        _context.Finish();
                        Android.App.Application.Context.StartActivity(intent);
                    }
                    else if (childText != "" && childText == "Reset Settings")
                    {
                        // The drawer is hidden before the confirmation dialog or the "Select
                        // school first" alert appears.
                        _HideNavigationDrawer();
                        if (_SchoolUrl != "" && _SchoolUrl != "Data not available")
                        {
                            rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            try
                            {
                                AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                                alert.SetTitle("Alert");
                                alert.SetMessage("Are you sure you want to reset all settings and remove all favorites?");
                                alert.SetCancelable(false);
                                alert.SetPositiveButton("OK", delegate
                                {
                                    // The dialog stays up while ResetMobUser deletes local data on
                                    // a worker thread, since network and file work must stay off
                                    // the UI thread.
                                    _progressDialog.Show();
                                    new System.Threading.Thread(new System.Threading.ThreadStart(delegate
                                    {
                                        int intResetData = 0;
                                        intResetData = ResetMobUser(_DeviceId);
                                        // Dialogs, toasts and view colours may only be touched on
                                        // the UI thread, so the outcome is handled here.
                                        _context.RunOnUiThread(() =>
                                        {
                                            _progressDialog.Hide();
                                            // A result of 1 means the database file is gone. OK
                                            // then restarts the app at ActivitySplash in a new
                                            // task, and the current activity is finished.
                                            if (intResetData > 0)
                                            {
                                                AlertDialog.Builder completeAlert = new AlertDialog.Builder(_context);
                                                completeAlert.SetTitle("Reset Complete");
                                                completeAlert.SetCancelable(false);
                                                completeAlert.SetPositiveButton("OK", delegate
                                                {
                                                    try
                                                    {
                                                        Intent intent = new Intent(_context, typeof(ActivitySplash));
                                                        intent.SetFlags(ActivityFlags.NewTask);
                                                        _context.Finish();
                                                        Android.App.Application.Context.StartActivity(intent);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        rlListChild.SetBackgroundResource(Resource.Color.black);
                                                        txtListChild.SetBackgroundResource(Resource.Color.black);
                                                        Toast.MakeText(_context, "Error : Try again", ToastLength.Short).Show();
                                                    }
                                                });
                                                completeAlert.Show();
                                            }
                                            else if (intResetData == -1)
                                            {
                                                rlListChild.SetBackgroundResource(Resource.Color.black);
                                                txtListChild.SetBackgroundResource(Resource.Color.black);
                                                AlertDialog.Builder errorAlert = new AlertDialog.Builder(_context);
                                                errorAlert.SetTitle("Error");
                                                errorAlert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                                errorAlert.SetCancelable(false);
                                                errorAlert.SetNegativeButton("OK", delegate
                                                {

                                                });
                                                errorAlert.Show();
                                            }
                                            else
                                            {
                                                rlListChild.SetBackgroundResource(Resource.Color.black);
                                                txtListChild.SetBackgroundResource(Resource.Color.black);
                                                Toast.MakeText(_context, "Error : Try again", ToastLength.Short).Show();
                                            }
                                        });
                                    })).Start();
                                });
                                // Cancel only removes the highlight; no server call is made.
                                alert.SetNegativeButton("Cancel", delegate
                                {
                                    rlListChild.SetBackgroundResource(Resource.Color.black);
                                    txtListChild.SetBackgroundResource(Resource.Color.black);
                                });
                                alert.Show();
                            }
                            catch (Exception)
                            {
                                rlListChild.SetBackgroundResource(Resource.Color.black);
                                txtListChild.SetBackgroundResource(Resource.Color.black);
                                Toast.MakeText(_context, "Error : Try again", ToastLength.Short).Show();
                            }
                        }
                        else
                        {
                            rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                            alert.SetTitle("Alert");
                            alert.SetMessage("Select school first");
                            alert.SetCancelable(false);
                            alert.SetPositiveButton("OK", delegate
                            {
                                rlListChild.SetBackgroundResource(Resource.Color.black);
                                txtListChild.SetBackgroundResource(Resource.Color.black);
                            });
                            alert.Show();
                        }
                    }
                }
                // Tapping a real favorite opens ActivityWebView with the url parsed from the row,
                // plus the current size and refresh settings. The current activity is finished
                // first.
                if (headerTitle == "FAVORITES")
                {
                    if (childText != "" && childText != "Empty")
                    {
                        rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                        Intent intent = new Intent(_context, typeof(ActivityWebView));
                        intent.PutExtra("DisplayTextSize", DisplayTextSize);
                        intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                        intent.PutExtra("MyData", url);
                        intent.PutExtra("SchoolUrlData", _SchoolUrl);
                        intent.SetFlags(ActivityFlags.NewTask);
                        _context.Finish();
                        Android.App.Application.Context.StartActivity(intent);
                    }
                }
                else if (headerTitle == "CATEGORIES")
                {
                    if (childText != "Empty")
                    {
                        // Category taps with no school selected do nothing, which matches the
                        // forced "Empty" text above.
                        if (_SchoolUrl != "" && _SchoolUrl != "Data not available")
                        {
                            rlListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            txtListChild.SetBackgroundResource(Resource.Color.toolbar_menu);
                            Intent intent = new Intent(_context, typeof(ActivityWebView));
                            intent.PutExtra("DisplayTextSize", DisplayTextSize);
                            intent.PutExtra("IsAutoRefresh", IsAutoRefresh);
                            intent.PutExtra("MyData", url);
                            intent.PutExtra("SchoolUrlData", _SchoolUrl);
                            // Falls back to "0" when the row carries no id in ContentDescription.
                            // Unlike the favorites branch, the current activity is not finished
                            // here.
                            string strCategoryId = "0";
                            if (txtListChild.ContentDescription != "")
                            {
                                strCategoryId = txtListChild.ContentDescription.Trim();
                            }
                            intent.PutExtra("CategoryId", strCategoryId);
                            intent.SetFlags(ActivityFlags.NewTask);
                            Android.App.Application.Context.StartActivity(intent);
                        }
                    }
                }
            };
            // Subscribed after the initial Progress and Checked values are set, so building a row
            // never fires these handlers.
            LblListItemDelete.Click += LblListItemDelete_Click;
            seekBarTextSize.ProgressChanged += SeekBarTextSize_ProgressChanged;
            swchAutoRefresh.CheckedChange += SwchAutoRefresh_CheckedChange;
            // Set last so the row shows the parsed and possibly capitalized childText rather than
            // the raw encoded string.
            txtListChild.Text = childText;
            return convertView;
        }

        /// <summary>
        /// Maps the seek bar index to a size value, saves it through InsertMobUserProfile on a
        /// worker thread, and then updates the UI.
        /// </summary>
        private void SeekBarTextSize_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            _progressDialog.Show();
            new System.Threading.Thread(new System.Threading.ThreadStart(delegate
            {
                int ProgressValue = 0;
                // Maps index to index - 2, matching list: index 5 gives 3 and index 0 gives -2.
                // Any other index leaves 0.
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
                // Updated before the server call, so later intents carry the new size even if
                // saving fails.
                DisplayTextSize = Convert.ToString(ProgressValue);
                int intData = 0;

                // Sends the mapped value together with the current state of the switch held in the
                // field.
                intData = InsertMobUserProfile(_DeviceId, ProgressValue, Convert.ToInt32(swchAutoRefresh.Checked)); 

                _context.RunOnUiThread(() =>
                {
                    Type currentType = typeof(Activity);
                    currentType =_context.GetType();

                    // Compares the runtime type's full name. Only an ActivityWebView host is told
                    // to reload at the new size, and only on success.
                    if (currentType.ToString() == "SOLRANOR.ActivityWebView")
                    {
                        if (intData > 0)
                        {
                            ActivityWebView currentActivity = ((ActivityWebView)_context);
                            currentActivity.SetWebViewUrlDisplaySizeChanged(ProgressValue.ToString());
                        }
                        else if (intData == -1)
                        {
                            AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                            alert.SetTitle("Error");
                            alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                            alert.SetCancelable(false);
                            alert.SetNegativeButton("OK", delegate
                            {

                            });
                            alert.Show();
                        }
                    }
                    else
                    {
                        // Other activities get feedback only for the -1 connectivity case; other
                        // failures are silent.
                        if (intData == -1)
                        {
                            AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                            alert.SetTitle("Error");
                            alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                            alert.SetCancelable(false);
                            alert.SetNegativeButton("OK", delegate
                            {

                            });
                            alert.Show();
                        }
                    }

                    _progressDialog.Hide();
                });
            })).Start();
        }

        /// <summary>
        /// Saves the new switch state with the seek bar's current Progress. Nothing happens when
        /// the new state equals CheckOnOffValue.
        /// </summary>
        private void SwchAutoRefresh_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (CheckOnOffValue != e.IsChecked)
            {
                _progressDialog.Show();
                new System.Threading.Thread(new System.Threading.ThreadStart(delegate
                {
                    int intData = 0;

                    // Runs on a worker thread and reads the seek bar field from there.
                    intData = InsertMobUserProfile(_DeviceId, seekBarTextSize.Progress, Convert.ToInt32(e.IsChecked));

                    _context.RunOnUiThread(() =>
                    {
                        {
                            // Recorded whatever intData turns out to be, so repeating the same
                            // state does not trigger another call.
                            CheckOnOffValue = e.IsChecked;
                            _progressDialog.Hide();
                            if (intData == -1)
                            {
                                AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                                alert.SetTitle("Error");
                                alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                                alert.SetCancelable(false);
                                alert.SetNegativeButton("OK", delegate
                                {

                                });
                                alert.Show();
                            }
                        }
                    });
                })).Start();
            }
            
        }

        /// <summary>
        /// Deletes the favorite whose "title*url" sits in the tapped label's ContentDescription.
        /// Removal happens on the server first, then locally, and then in the list.
        /// </summary>
        private void LblListItemDelete_Click(object sender,EventArgs e)
        {
            try
            {
                string url = "";
                TextView LblListItemDelete = (TextView)sender;
                // The surrounding try covers only this parsing and the thread start. Code inside
                // the worker thread runs outside it.
                string theText = LblListItemDelete.ContentDescription;
                char[] separatorstr = { '*', };
                string[] strSplitArr = theText.Split(separatorstr);
                // Only the url part is sent to DeleteData; the full string is kept as the list
                // key.
                url = strSplitArr[1];


                _progressDialog.Show();
                new System.Threading.Thread(new System.Threading.ThreadStart(delegate
                {
                    int intData = 0;

                    intData = DeleteData(url, _DeviceId, _SchoolUrl);

                    _context.RunOnUiThread(() =>
                    {

                        if (intData > 0)
                        {
                            // Removes by the full "title*url" string, so the entry must match
                            // exactly. NotifyDataSetChanged then rebuilds the visible rows.
                            _listDataChild["FAVORITES"].Remove(theText);
                            NotifyDataSetChanged();

                            if (_context is ActivityWebView)
                            {
                                ActivityWebView currentActivity = ((ActivityWebView)_context);
                                // The host's current address, minus DomainLink, is compared with
                                // the deleted url. If the address contains the size prefix, the
                                // prefix is removed, then the last character, then a trailing "-".
                                // For example, "...page-2" becomes "...page-" and then "...page",
                                // and "...page3" becomes "...page".
                                string strCurrentUrl = currentActivity.GetArticleDataForReload().Replace(_SH101Settings.DomainLink, "");
                                if (strCurrentUrl.Contains(_SH101Settings.DisplTextSizePrefix))
                                {
                                    strCurrentUrl = strCurrentUrl.Replace(_SH101Settings.DisplTextSizePrefix, "");
                                    strCurrentUrl = strCurrentUrl.Remove(strCurrentUrl.Length - 1);
                                    string strDisplaySize = strCurrentUrl.Substring(strCurrentUrl.Length - 1);
                                    if (strDisplaySize == "-")
                                    {
                                        strCurrentUrl = strCurrentUrl.Remove(strCurrentUrl.Length - 1);
                                    }
                                }
                                // Only when the open page is the deleted favorite is the host
                                // asked to reload it.
                                if (url == strCurrentUrl)
                                {
                                    currentActivity.FavoriteUrlLoadAfterDelete(strCurrentUrl);
                                }
                            }
                        }
                        else if (intData == -1)
                        {
                            AlertDialog.Builder alert = new AlertDialog.Builder(_context);
                            alert.SetTitle("Error");
                            alert.SetMessage("No internet connection. Make sure wifi or cellular data is turned on, then try again");
                            alert.SetCancelable(false);
                            alert.SetNegativeButton("OK", delegate
                            {

                            });
                            alert.Show();
                        }

                        // Hidden after every outcome, including silent failures.
                        _progressDialog.Hide();
                    });
                })).Start();
            }
            catch (Exception)
            {

            }
            
        }
        public override int GetChildrenCount(int groupPosition)
        {
            // Throws if the header has no key in the dictionary, so every header must have a child
            // list, even if that list holds only "Empty".
            return _listDataChild[_listDataHeader[groupPosition]].Count;
        }

        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            return _listDataHeader[groupPosition];
        }

        public override int GroupCount
        {
            get { return _listDataHeader.Count; }
        }

        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }

        /// <summary>
        /// Reuses convertView when one is supplied. That is safe here because no handlers are
        /// attached to group views.
        /// </summary>
        public override Android.Views.View GetGroupView(int groupPosition, bool isExpanded,
       Android.Views.View convertView, ViewGroup parent)
        {
            string headerTitle = (string)GetGroup(groupPosition);

            convertView = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.ListGroup, null);
            TextView lblListHeader = (TextView)convertView.FindViewById(Resource.Id.lblListHeader);
            lblListHeader.Text = headerTitle;

            ImageView ivListGroup = (ImageView)convertView.FindViewById(Resource.Id.ivListGroup);
            // A header with no case here keeps whatever image the reused view already shows.
            switch (headerTitle)
            {
                case "HOME":
                    ivListGroup.SetImageResource(Resource.Drawable.Home1Icon);
                    break;
                case "SETTINGS":
                    ivListGroup.SetImageResource(Resource.Drawable.Setting1Icon);
                    break;
                case "FAVORITES":
                    ivListGroup.SetImageResource(Resource.Drawable.Fav1Icon);
                    break;
                case "CATEGORIES":
                    ivListGroup.SetImageResource(Resource.Drawable.NEws1Icon);
                    break;
            }

            ImageView IvDropDownItem = convertView.FindViewById<ImageView>(Resource.Id.IvDropDownItem);
            // Expanded groups show RightCheveronIcon and collapsed ones LeftCheveronIcon. HOME
            // hides the arrow with Invisible, which keeps its space in the layout.
            if (isExpanded)
            {
                if(headerTitle == "HOME")
                {
                    IvDropDownItem.Visibility = ViewStates.Invisible;
                }
                else
                {
                    IvDropDownItem.SetImageResource(Resource.Drawable.RightCheveronIcon);
                    IvDropDownItem.Visibility = ViewStates.Visible;
                }             
            }
            else
            {
                if (headerTitle == "HOME")
                {
                    IvDropDownItem.Visibility = ViewStates.Invisible;
                }
                else
                {
                    IvDropDownItem.SetImageResource(Resource.Drawable.LeftCheveronIcon);
                    IvDropDownItem.Visibility = ViewStates.Visible;
                }
            }

            return convertView;
        }

        /// <summary>
        /// False because ids are plain positions, which change when a favorite is removed.
        /// </summary>
        public override bool HasStableIds
        {
            get { return false; }
        }

        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            return true;
        }
        private class ViewHolderItem : Java.Lang.Object
        {
        }
        /// <summary>
        /// Deletes a favorite on the server by device id, escaped article URL and AppID. If the
        /// reply counts as success, it deletes the local row matching all three of URL, device id
        /// and school URL. It returns the number of rows deleted, -1 on a connectivity failure, and
        /// 0 otherwise.
        /// </summary>
        public int DeleteData(string FavoriteArticleURL, string DeviceId, string SchoolURL)
        {
            int intData = 0;
            string strDataFromHttp = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    string strQuery = _SH101Settings.DeleteUserFavorites + "?IMEI=" + DeviceId + "" + "&" + "FavoriteArticleURL=" + System.Uri.EscapeDataString(FavoriteArticleURL) + "&AppID=" + _SH101Settings.AppId;
                    // Posts an empty body and uses the response text to decide success.
                    strDataFromHttp = client.UploadString(strQuery, "POST", "");
                }
                catch (WebException ex)
                {
                    // Only these three WebException statuses become markers that later yield -1.
                    // Any other network error becomes "" and yields 0.
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strDataFromHttp = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strDataFromHttp = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strDataFromHttp = "NameResolutionFailure";
                    }
                    else
                    {
                        strDataFromHttp = "";
                    }
                }
                catch (Exception)
                {
                    strDataFromHttp = "";
                }
            }
            // A reply that is non-empty, not "0" and not a marker counts as success. For example,
            // a reply of "1" leads to the local delete.
            if ((strDataFromHttp != "") && (strDataFromHttp != "0") && (strDataFromHttp != "ConnectFailure") && (strDataFromHttp != "Timeout") && (strDataFromHttp != "NameResolutionFailure"))
            {
                SqliteConnection conn = null;
                try
                {

                    conn = new SqliteConnection(("Data Source=" + (_dbpath + "")));
                    conn.Open();
                    string sql = "DELETE FROM tbl_MobUserFavorites WHERE FavoriteArticleURL = @FavoriteArticleURL AND IMEI = @IMEI AND SchoolURL = @SchoolURL";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("@FavoriteArticleURL", FavoriteArticleURL);
                    cmd.Parameters.AddWithValue("@IMEI", DeviceId);
                    cmd.Parameters.AddWithValue("@SchoolURL", SchoolURL);
                    // Number of rows removed; 0 when no local row matched.
                    intData = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception)
                {
                    // A database error yields 0 even though the server call succeeded, and the
                    // connection is closed if still open.
                    intData = 0;
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            else if ((strDataFromHttp != "") && (strDataFromHttp != "0"))
            {
                // Reached only for the three markers, which callers show as the "No internet
                // connection" alert.
                intData = -1;
            }
            else
            {
                intData = 0;
            }
            return intData;
        }
        /// <summary>
        /// Saves the text size value and auto refresh flag (0 or 1) on the server. On success it
        /// upserts the local profile row for the device, and it returns the same result codes as
        /// DeleteData.
        /// </summary>
        public int InsertMobUserProfile(string IMEI, int DisplayTextSize, int IsAutoRefresh)
        {
            int intData = 0;
            string strDataFromHttp = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    string strQuery = _SH101Settings.InsertUserProfileUrl + "?IMEI=" + IMEI + "" + "&" + "DisplayTextSize=" + DisplayTextSize.ToString() + "" + "&" + "IsAutoRefresh=" + IsAutoRefresh.ToString() + "&AppID=" + _SH101Settings.AppId;
                    strDataFromHttp = client.UploadString(strQuery, "POST", "");
                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strDataFromHttp = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strDataFromHttp = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strDataFromHttp = "NameResolutionFailure";
                    }
                    else
                    {
                        strDataFromHttp = "";
                    }
                }
                catch (Exception)
                {
                    strDataFromHttp = "";
                }
            }
            if ((strDataFromHttp != "") && (strDataFromHttp != "0") && (strDataFromHttp != "ConnectFailure") && (strDataFromHttp != "Timeout") && (strDataFromHttp != "NameResolutionFailure"))
            {
                SqliteConnection conn = null;
                try
                {

                    conn = new SqliteConnection(("Data Source=" + (_dbpath + "")));
                    conn.Open();
                    // The first statement inserts a row only when none exists for this IMEI. The
                    // update then always writes the values, so a new device gets one row and an
                    // existing one gets updated.
                    string sql = "INSERT OR IGNORE INTO tbl_MobUserProfile (IMEI,DisplayTextSize,IsAutoRefresh) select @IMEI, @DisplayTextSize, @IsAutoRefresh WHERE NOT EXISTS (SELECT * FROM tbl_MobUserProfile WHERE IMEI = @IMEI); Update tbl_MobUserProfile SET DisplayTextSize = @DisplayTextSize,IsAutoRefresh = @IsAutoRefresh WHERE IMEI = @IMEI";
                    SqliteCommand cmd = new SqliteCommand(conn);
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("@IMEI", IMEI);
                    cmd.Parameters.AddWithValue("@DisplayTextSize", DisplayTextSize);
                    cmd.Parameters.AddWithValue("@IsAutoRefresh", IsAutoRefresh);
                    // The affected count that ExecuteNonQuery reports; callers treat anything
                    // above 0 as saved.
                    intData = cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception)
                {
                    intData = 0;
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            else if ((strDataFromHttp != "") && (strDataFromHttp != "0"))
            {
                intData = -1;
            }
            else
            {
                intData = 0;
            }
            return intData;
        }
        /// <summary>
        /// Matches the host activity's full type name against a fixed set of activity classes and
        /// calls its HideNavigationDrawer. Any other host type is left unchanged.
        /// </summary>
        public void _HideNavigationDrawer()
        {
            Type currentType = typeof(Activity);
            currentType = this._context.GetType();
            if (currentType.ToString() == "SOLRANOR.ActivityAbout")
            {
                ((ActivityAbout)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.ActivityNotification")
            {
                ((ActivityNotification)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.ActivityNotificationTopics")
            {
                ((ActivityNotificationTopics)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.ActivitySearchSchoolTry")
            {
                ((ActivitySearchSchoolTry)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.ActivitySpport")
            {
                ((ActivitySpport)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.ActivityWebView")
            {
                ((ActivityWebView)this._context).HideNavigationDrawer();
            }
            else if (currentType.ToString() == "SOLRANOR.MainActivity")
            {
                ((MainActivity)this._context).HideNavigationDrawer();
            }
        }
        /// <summary>
        /// Asks the server to reset the device's data. On success it deletes the local database
        /// file and any saved client_logo.png, and clears _SchoolUrl. It returns 1 on success, -1
        /// on a connectivity failure and 0 otherwise.
        /// </summary>
        public int ResetMobUser(string DeviceId)
        {
            int intdata = 0;
            string strDataFromHttp = "";
            using (var client = new SH101Settings.WebClientWithTimeout())
            {
                try
                {
                    string strQuery = _SH101Settings.ResetMobUser + "?IMEI=" + DeviceId + "&AppID=" + _SH101Settings.AppId;
                    strDataFromHttp = client.UploadString(strQuery, "POST", "");
                }
                catch (WebException ex)
                {
                    if (ex.Status.ToString() == "ConnectFailure")
                    {
                        strDataFromHttp = "ConnectFailure";
                    }
                    else if (ex.Status.ToString() == "Timeout")
                    {
                        strDataFromHttp = "Timeout";
                    }
                    else if (ex.Status.ToString() == "NameResolutionFailure")
                    {
                        strDataFromHttp = "NameResolutionFailure";
                    }
                    else
                    {
                        strDataFromHttp = "";
                    }
                }
                catch (Exception)
                {
                    strDataFromHttp = "";
                }
            }
            if ((strDataFromHttp != "") && (strDataFromHttp != "0") && (strDataFromHttp != "ConnectFailure") && (strDataFromHttp != "Timeout") && (strDataFromHttp != "NameResolutionFailure"))
            {
                // File.Delete does not throw for a missing file, so success is judged by checking
                // afterwards that the file is gone.
                System.IO.File.Delete((_dbpath + ""));
                if (System.IO.File.Exists((_dbpath + "")))
                {
                    intdata = 0;
                }
                else
                {
                    // Clearing the school URL makes later taps on this adapter act as if no school
                    // is selected.
                    _SchoolUrl = "";
                    intdata = 1;
                    // The logo is looked up in the MyDocuments special folder and removed only if
                    // present.
                    var documentsDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                    var filePath = System.IO.Path.Combine(documentsDirectory, "client_logo.png");
                    bool blnLogoExists = System.IO.File.Exists(filePath);
                    if (blnLogoExists)
                    {
                        System.IO.File.Delete(filePath);
                    }
                }
            }
            else if ((strDataFromHttp != "") && (strDataFromHttp != "0"))
            {
                // Connectivity markers leave the database and logo untouched.
                intdata = -1;
            }
            else
            {
                intdata = 0;
            }
            return intdata;
        }
    }
}
