/*
 * Turns incoming push messages into tappable notifications and has a helper that records delivery
 * statistics in a local SQLite file. OnMessageReceived sets the database path and, when a message
 * has both a notification payload and a "Parmalink" data entry, passes the title, body, link and
 * GUID to SendNotification. SendNotification builds a notification that opens ActivityWebView with
 * the link and GUID as extras. InsertNotificationStaticstics uses the path set by
 * OnMessageReceived, so it depends on that method having run first.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Firebase.Messaging;
using Android.Support.V4.App;
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using Android.Widget;

namespace SOLRANOR
{
    /// <summary>
    /// The intent filter routes messaging events to this service.
    /// </summary>
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        string CHANNEL_ID = "my_notification_channel";
        int NOTIFICATION_ID = 100;

        const string TAG = "MyFirebaseMsgService";
        // This is set on every received message and read by InsertNotificationStaticstics.
        private string dbPath;
        private static string db_file = "db_dalleno.db";

        public override void OnMessageReceived(RemoteMessage message)
        {

            dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), db_file);

            // Data-only messages, and messages without a "Parmalink" key, produce no notification.
            if (message.GetNotification() != null)
            {
                if (message.Data.Count > 0)
                {
                    if (message?.Data?.Count > 0)
                    {
                        if (message.Data.ContainsKey("Parmalink"))
                        {
                            string Msgword = "";
                            string permalink = "";
                            permalink = message.Data["Parmalink"];
                            Msgword = message.MessageId;
                            string guid = "";
                            // GUID is read without first checking that the key exists.
                            guid = message.Data["GUID"];
                            SendNotification(message.GetNotification().Title,
                                             message.GetNotification().Body,
                                             permalink, Msgword, guid, message.Data);
                        }
                    }
                }
            }
        }

        // Failures are written to the console and never rethrown.
        void SendNotification(string title, string messageBody, string permaLink, string MessageId, string guid, IDictionary<string, string> data)
        {
            try
            {
               

                // ActivityWebView receives the link and GUID through these two extras.
                var intent = new Intent(this, typeof(ActivityWebView));

                intent.PutExtra("Parmalink", permaLink);
                intent.PutExtra("GUID", guid);

                // A random request code gives each notification its own PendingIntent, so
                // UpdateCurrent does not overwrite the extras of an earlier notification still on
                // screen.
                PendingIntent pendingIntent = PendingIntent.GetActivity(this, new Random().Next(), intent, PendingIntentFlags.UpdateCurrent);
                // Uses ActivityWebView's channel id rather than this class's CHANNEL_ID field.
                var notificationBuilder = new NotificationCompat.Builder(this, (ActivityWebView.CHANNEL_ID))
                                            .SetSmallIcon(Resource.Drawable.bell_icon)
                                            .SetContentTitle(title)
                                            .SetContentText(messageBody)
                                            .SetAutoCancel(true)
                                            .SetContentIntent(pendingIntent);



                NotificationManagerCompat notificationManager = NotificationManagerCompat.From(this);
                // A random notification id means each new notification appears alongside earlier
                // ones instead of replacing them.
                notificationManager.Notify(new Random().Next(), notificationBuilder.Build());



            }
            catch (Exception ex)
            {
                Console.WriteLine("Error SendNotification : " + ex.Message);
            }
        }


        // Adds one statistics row with the given message, reach flag, app id and GUID; the
        // timestamp comes from SQLite itself.
        public void InsertNotificationStaticstics(string SuccessMsg, int IsReached, int AppID, string _GUID)
        {
            int result = 0;
            SqliteConnection dbcon = null;
            try
            {

                dbcon = new SqliteConnection("Data Source=" + dbPath);

                dbcon.Open();
                // datetime() with no arguments is SQLite's current time in UTC, formatted as
                // "YYYY-MM-DD HH:MM:SS".
                string cmdstring = "INSERT INTO tbl_MobNotificationStaticstics (SuccessMsg,IsReached,ReachedTime,AppID,GUID) VALUES (@SuccessMsg,@IsReached,strftime('%Y-%m-%d %H:%M:%S', datetime()),@AppID,@GUID)";

                SqliteCommand sql_cmd = new SqliteCommand(dbcon);
                sql_cmd.CommandText = cmdstring;
                // Values are bound as parameters rather than concatenated into the SQL text.
                sql_cmd.Parameters.AddWithValue("@SuccessMsg", SuccessMsg);
                sql_cmd.Parameters.AddWithValue("@IsReached", IsReached);
                sql_cmd.Parameters.AddWithValue("@AppID", AppID);
                sql_cmd.Parameters.AddWithValue("@GUID", _GUID);

                result = sql_cmd.ExecuteNonQuery();
                dbcon.Close();
                // ExecuteNonQuery returns the number of rows inserted, so one successful insert
                // sets result to 1.
                if (result > 0)
                {
                    result = 1;
                }
            }
            catch (Exception ee)
            {
                result = 0;
                // The connection may be null or still open depending on where the exception was
                // thrown, so both cases are checked before closing.
                if (dbcon != null)
                {
                    if (dbcon.State != ConnectionState.Closed)
                    {
                        dbcon.Close();
                    }
                }
            }
        }
    }
}
