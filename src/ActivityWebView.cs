namespace SOLRANOR
{
    using Android.App;
    using Android.OS;
    using Android.Support.V7.App;

    [Activity(MainLauncher = false, Theme = "@style/MyTheme")]
    public class ActivityWebView : AppCompatActivity
    {
        public static readonly int NOTIFICATION_ID = 100;
        public static readonly string CHANNEL_ID = "my_notification_channel";
        public void HideNavigationDrawer() { }
        public string GetArticleDataForReload() { return ""; }
        public void SetWebViewUrlDisplaySizeChanged(string size) { }
        public void FavoriteUrlLoadAfterDelete(string url) { }
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
        }
    }
}
