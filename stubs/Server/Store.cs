/*
 * Stands in for the web service's database: what the app has sent (registrations, tokens, profiles,
 * notification categories, favourite deletions, resets, notification statistics), kept in memory
 * and, when the Store has a file, in that file as JSON.
 * The server locks the Store while it reads or changes it.
 */
namespace SOLRANOR.Server
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public class Store
    {
        static readonly JsonSerializerOptions Kept = new JsonSerializerOptions { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate, WriteIndented = true };

        /// <summary>The file the Store is kept in, or null.</summary>
        [JsonIgnore]
        public string File { get; private set; }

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

        /// <summary>The Store kept in file (read from it if it exists), or one in memory alone if file is null.</summary>
        public static Store Load(string file)
        {
            Store store = file != null && System.IO.File.Exists(file) ? JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(file), Kept) : new Store();
            store.File = file;
            return store;
        }

        /// <summary>Writes the Store to its file, if it has one.</summary>
        public void Save()
        {
            if (File != null)
            {
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, Kept));
            }
        }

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
