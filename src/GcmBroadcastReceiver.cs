/*
 * Logs that a push message arrived. On each broadcast with the receive action, the receiver builds
 * the path to a SQLite file in the personal documents folder and reads a GUID extra from the
 * intent. It then inserts a row marking the notification as reached, with the current time and the
 * app id. OnReceive must set dbPath before the insert method runs, because that method reads the
 * field.
 */
using Android.App;
using Android.Content;
using Android.Support.V4.Content;
using Firebase.Messaging;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using Android.Util;

namespace SOLRANOR
{
    [BroadcastReceiver(Permission = "com.google.android.c2dm.permission.SEND")]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.RECEIVE" })]
    public class GcmBroadcastReceiver : WakefulBroadcastReceiver
    {
        static string db_file = "db_dalleno.db";
        private string dbPath;
        public override void OnReceive(Context context, Intent intent)
        {
            // dbPath is recomputed on every broadcast, so it stays null if
            // InsertNotificationStaticstics is called before any OnReceive.
            dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), db_file);

            String _GUID = "";

            // GetStringExtra returns null when the intent has no GUID extra.
            _GUID = intent.GetStringExtra("GUID");
            // int.Parse runs outside the insert's try block, so a non-numeric AppId throws here.
            InsertNotificationStaticstics("", 1, int.Parse(new SH101Settings().AppId), _GUID);
        }

        public void InsertNotificationStaticstics(string SuccessMsg, int IsReached, int AppID,string _GUID)
        {
            int _result = 0;
            SqliteConnection db_conn = null;
            try
            {
                db_conn = new SqliteConnection("Data Source=" + dbPath);
                db_conn.Open();

                // SQLite fills ReachedTime itself: datetime() with no argument gives the current
                // UTC time in 'YYYY-MM-DD HH:MM:SS' form.
                string sql_1 = "INSERT INTO tbl_MobNotificationStaticstics (SuccessMsg,IsReached,ReachedTime,AppID,GUID)" +
                                    " VALUES (@SuccessMsg,@IsReached,strftime('%Y-%m-%d %H:%M:%S', datetime()),@AppID,@GUID)";


                var cmd1 = new SqliteCommand(db_conn);
                cmd1.CommandText = sql_1;

                cmd1.Parameters.AddWithValue("@SuccessMsg", SuccessMsg);
                cmd1.Parameters.AddWithValue("@IsReached", IsReached);
                cmd1.Parameters.AddWithValue("@AppID", AppID);
                cmd1.Parameters.AddWithValue("@GUID", _GUID);

                _result = cmd1.ExecuteNonQuery();
                db_conn.Close();
                if (_result > 0)
                {
                    _result = 1;
                }
            }
            catch (Exception ex)
            {
                _result = 0;
                // db_conn is null if the constructor threw, so it is checked before its State is
                // read.
                if (db_conn != null)
                {
                    if (db_conn.State != ConnectionState.Closed)
                    {
                        db_conn.Close();
                    }
                }
            }
        }
    }
}
