/*
 * The welcome screen a user without a school sees after the splash; Get started leads on to
 * MainActivity, which finds the schools near the phone, with the extras the splash passed.
 */
namespace SOLRANOR
{
    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Support.V7.App;
    using Android.Widget;
    using ConfigChanges = Android.Content.PM.ConfigChanges;

    [Activity(MainLauncher = false, Icon = "@drawable/Icon",
    NoHistory = false, Theme = "@style/MyTheme",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class ActivityWelcome : AppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_welcome);

            Button btnGetStarted = FindViewById<Button>(Resource.Id.btnGetStarted);
            btnGetStarted.Click += delegate
            {
                var intent1 = new Intent(this, typeof(MainActivity));
                intent1.PutExtra("DisplayTextSize", Intent.GetStringExtra("DisplayTextSize") ?? "0");
                intent1.PutExtra("IsAutoRefresh", Intent.GetStringExtra("IsAutoRefresh") ?? "0");
                intent1.PutExtra("MyData", Intent.GetStringExtra("MyData") ?? "");
                StartActivity(intent1);
            };
        }
    }
}
