namespace SOLRANOR
{
    using Android.App;
    using Android.OS;
    using Android.Support.V7.App;

    [Activity(MainLauncher = false, Theme = "@style/MyTheme")]
    public class ActivitySearchSchoolTry : AppCompatActivity
    {
        public void HideNavigationDrawer() { }
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
        }
    }
}
