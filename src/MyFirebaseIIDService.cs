/*
 * Keeps the device's messaging token in app preferences and reports token changes to a server.
 * When the token is refreshed, OnTokenRefresh compares it with the stored one, calls
 * UpdateFcmToServer with the old and new values, and updates preferences based on the numeric code
 * returned. The shared state is the "fcm_key" entry in the "fcm_token" preference store, plus an
 * "FcmOld" entry in the default store that keeps a token the server has not yet accepted.
 */
using System;

using Android.App;
using Firebase.Iid;
using System.Net;
using Xamarin.Essentials;

namespace SOLRANOR
{
    /// <summary>
    /// The intent filter makes Android start this service for instance-id events, which leads to
    /// OnTokenRefresh being called.
    /// </summary>
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";

        // Runs each time the token changes; any exception is swallowed, so a failure leaves
        // preferences as they were when it was thrown.
        public override void OnTokenRefresh()
        {

            try
            {
                // This is the new token; the previously saved token is read from preferences next.
                string refreshedToken = FirebaseInstanceId.Instance.Token;

                string StoredFromPreference_fcm = Preferences.Get("fcm_key", "", "fcm_token");
                // On first run nothing is stored, so the new token is saved without contacting the
                // server.
                if ((StoredFromPreference_fcm == null) || (StoredFromPreference_fcm == ""))
                {
                    Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                }
                else if ((StoredFromPreference_fcm != null) && (StoredFromPreference_fcm != ""))
                {
                    // Codes 1, 0, -1 and -2 each store the refreshed token; any other code, such
                    // as 3, leaves preferences unchanged.
                    int Updateresult = UpdateFcmToServer(StoredFromPreference_fcm, refreshedToken);
                    // FcmOld lives in the default preference store, while fcm_key lives in the
                    // named "fcm_token" store.
                    string OldFcm = Preferences.Get("FcmOld", "");
                    string NewFCM = Preferences.Get("fcm_key", "", "fcm_token");
                    // The server accepted the change, so any pending old token is discarded.
                    if (Updateresult == 1) // upload success from server
                    {
                        if (OldFcm != "")
                        {
                            Preferences.Remove("FcmOld");
                        }

                        if (NewFCM == "")
                        {
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }
                        else
                        {
                            Preferences.Remove("fcm_token");
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }

                    }
                    else if ((Updateresult == 0) || (Updateresult == -1)) // upload not successfull from server
                    {
                        // The server did not accept the change, so the old token is kept in FcmOld
                        // while the new one still replaces fcm_key.
                        if (OldFcm == "")
                        {
                            Preferences.Set("FcmOld", StoredFromPreference_fcm);
                        }
                        else // if already exist than delete and inserted
                        {
                            Preferences.Remove("FcmOld");
                            Preferences.Set("FcmOld", (StoredFromPreference_fcm));
                        }

                        if (NewFCM == "")
                        {
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }
                        else
                        {
                            Preferences.Remove("fcm_token");
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }
                    }
                    else if (Updateresult == -2)
                    {
                        // For -2, the pending old token is dropped, the same as on success.
                        if (OldFcm != "")
                        {
                            Preferences.Remove("FcmOld");
                        }
                        if (NewFCM == "")
                        {
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }
                        else
                        {
                            Preferences.Remove("fcm_token");
                            Preferences.Set("fcm_key", refreshedToken, "fcm_token");
                        }

                    }
                    else { }

                }
            }
            catch (Exception)
            {
            }

        }


        void SendRegistrationToServer(string token)
        {
            // Add custom implementation, as needed.
        }

        // Posts both tokens to the server and turns the reply into a code: "1", "-1", "-2" and "3"
        // map to the same numbers, and everything else returns 0. Examples: a reply of "2", an
        // empty reply, a timeout or an unexpected exception each give 0.
        public int UpdateFcmToServer(string OldFcm, string NewFcm)
        {

            int rslt = 0;
            string result = "";
            // The client is disposed when the using block ends, including after the early return
            // for "3".
            using (var Client = new SH101Settings.WebClientWithTimeout2())
            {
                try
                {
                    SH101Settings SH101Settings = new SH101Settings();
                    // Both tokens are sent as query-string parameters, and the POST body is empty.
                    string uri = SH101Settings.UpdateFCM +
                                    "?OldFCMREGKEY=" + OldFcm + "&NewFCMREGKEY=" + NewFcm;

                    result = Client.UploadString(uri, "POST", "");

                    // "3" returns at once and skips the mapping below.
                    if ((result == "3"))
                    {
                        return 3;
                    }

                }
                catch (WebException wx)
                {
                    // Only these three network statuses are recorded by name; any other
                    // WebException clears the result.
                    if (wx.Status.ToString() == "ConnectFailure")
                    {
                        result = "ConnectFailure";
                    }
                    else if (wx.Status.ToString() == "Timeout")
                    {
                        result = "Timeout";
                    }
                    else if (wx.Status.ToString() == "NameResolutionFailure")
                    {
                        result = "NameResolutionFailure";
                    }
                    else { result = ""; }
                }
                catch
                {
                    result = "";
                }
            }
            if (result != "")
            {
                // Network failure names and "0" fall through with rslt still 0, so callers cannot
                // tell a server refusal from a connection problem.
                if ((result != "0") && (result != "ConnectFailure") && (result != "Timeout") && (result != "NameResolutionFailure"))
                {
                    if (result == "1")
                    {
                        rslt = 1;
                    }
                    else if ((result == "-1"))
                    {
                        rslt = -1;
                    }
                    else if ((result == "-2"))
                    {
                        rslt = -2;
                    }

                }
            }

            return rslt;
        }


    }
}
