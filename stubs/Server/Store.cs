/*
 * Stands in for the web service's database: what the app has sent (registrations, tokens, profiles,
 * notification categories, favourite deletions, resets, notification statistics), kept in memory.
 * The server locks the Store while it reads or changes it.
 */
namespace SOLRANOR.Server
{
    public class Store
    {
        /// <summary>One registration per device and school; at most one of a device's is Active.</summary>
        public List<Registration> Registrations { get; } = new List<Registration>();

        /// <summary>Firebase token by device (IMEI).</summary>
        public Dictionary<string, string> Tokens { get; } = new Dictionary<string, string>();

        /// <summary>Profile by device (IMEI).</summary>
        public Dictionary<string, Profile> Profiles { get; } = new Dictionary<string, Profile>();

        public List<CategoryChoice> Categories { get; } = new List<CategoryChoice>();
        public List<FavoriteDeletion> FavoriteDeletions { get; } = new List<FavoriteDeletion>();

        /// <summary>Devices forgotten by ResetMobUser, in order.</summary>
        public List<string> Resets { get; } = new List<string>();

        /// <summary>Notification statistics by guid.</summary>
        public Dictionary<string, NotificationStat> Statistics { get; } = new Dictionary<string, NotificationStat>();

        public bool Knows(string imei)
        {
            return Registrations.Exists(r => r.IMEI == imei) || Profiles.ContainsKey(imei);
        }
    }

    public class Registration
    {
        public string IMEI { get; set; }
        public string SchoolURL { get; set; }
        public bool IsNotification { get; set; }
        public bool Active { get; set; }
        public string AppID { get; set; }
        public string AppType { get; set; }
    }

    public class Profile
    {
        public string IMEI { get; set; }
        public int DisplayTextSize { get; set; }
        public bool IsAutoRefresh { get; set; }
        public string AppID { get; set; }
    }

    public class CategoryChoice
    {
        public int MobUserNotification_ID { get; set; }
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
        public string IMEI { get; set; }
        public string SchoolURL { get; set; }
        public string AppID { get; set; }
    }

    public class FavoriteDeletion
    {
        public string IMEI { get; set; }
        public string FavoriteArticleURL { get; set; }
        public string AppID { get; set; }
    }

    public class NotificationStat
    {
        public string Guid { get; set; }
        public string Id { get; set; }
        public string SuccessMsg { get; set; }
        public string IsSend { get; set; }
        public string IsReached { get; set; }
        public string IsOpened { get; set; }
        public string IsDismissed { get; set; }
        public string ReachedTime { get; set; }
        public string OpenedTime { get; set; }
        public string DismissedTime { get; set; }
    }
}
