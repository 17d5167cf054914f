/*
 * The app's settings: the addresses of its web service, of the reverse geocoder, of the article
 * reader at DomainLink and the path of a school site's category list, together with the app's
 * identity and sharing text. Every address is built from one setting, ServerAddress, which points
 * at this machine (the SOLRANOR_SERVER environment variable, else 127.0.0.1:5080), so a test can
 * point the app at its own port. The files read each member through an instance.
 */
namespace SOLRANOR
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using Android.Graphics;

    public class SH101Settings
    {
        /// <summary>
        /// The one server address every other address starts with, ending in a slash.
        /// </summary>
        public static string ServerAddress = Environment.GetEnvironmentVariable("SOLRANOR_SERVER") ?? "http://127.0.0.1:5080/";

        public string AppId { get { return "1"; } }
        public string AppType { get { return "1"; } }

        public string AppSharingTitle { get { return "SOLRANOR - your school's news"; } }
        public string AppSharingLink { get { return ServerAddress + "app"; } }

        /// <summary>
        /// Reverse geocoder; the caller appends "latitude,longitude".
        /// </summary>
        public string GeocodeUrl { get { return ServerAddress + "maps/api/geocode/json?latlng="; } }

        /// <summary>
        /// Schools near a postal code: GetSchoolByLocationUrl + zip + GetSchoolByLocationRadious.
        /// </summary>
        public string GetSchoolByLocationUrl { get { return ServerAddress + "api/GetSchoolByLocation?ZipCode="; } }
        public string GetSchoolByLocationRadious { get { return "&Radius=25"; } }
        public string GetSchoolLogoUrl { get { return ServerAddress + "api/GetSchoolLogo?SchoolURL="; } }

        public string InsertUserNotificationUrl { get { return ServerAddress + "api/InsertUserNotification"; } }
        public string InsertUserProfileUrl { get { return ServerAddress + "api/InsertUserProfile"; } }
        public string InsertUserNotificationCategoryUrl { get { return ServerAddress + "api/InsertUserNotificationCategory"; } }
        public string DeleteUserNotificationCategoryUrl { get { return ServerAddress + "api/DeleteUserNotificationCategory"; } }
        public string DeleteUserFavorites { get { return ServerAddress + "api/DeleteUserFavorites"; } }
        public string ResetMobUser { get { return ServerAddress + "api/ResetMobUser"; } }
        public string UpdateFCM { get { return ServerAddress + "api/UpdateFCM"; } }
        public string UpdateNotificationUrl { get { return ServerAddress + "api/UpdateNotification"; } }

        /// <summary>
        /// The reader renders a page at a text size: DomainLink + page address + DisplTextSizePrefix
        /// + size, for example ".../reader?url=http://school/article&amp;size=-1".
        /// </summary>
        public string DomainLink { get { return ServerAddress + "reader?url="; } }
        public string DisplTextSizePrefix { get { return "&size="; } }

        /// <summary>
        /// Appended to a school's address for its WordPress-style category list.
        /// </summary>
        public string SchoolCategaryUrl { get { return "/wp-json/wp/v2/categories"; } }

        /// <summary>
        /// Lower-case names of the categories the drawers and the topics screen leave out.
        /// </summary>
        public List<string> GetListHidecategoryItems()
        {
            return new List<string> { "uncategorized" };
        }

        /// <summary>
        /// True when the addresses the school lookup needs are set to absolute addresses.
        /// </summary>
        public bool isCheck()
        {
            return Uri.IsWellFormedUriString(GeocodeUrl, UriKind.Absolute)
                && Uri.IsWellFormedUriString(GetSchoolByLocationUrl, UriKind.Absolute);
        }

        /// <summary>
        /// Downloads an image and decodes it; null when the reply is not an image.
        /// </summary>
        public Bitmap GetImageBitmapFromUrl(string url)
        {
            Bitmap imageBitmap = null;

            using (var webClient = new WebClientWithTimeout())
            {
                var imageBytes = webClient.DownloadData(url);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                }
            }

            return imageBitmap;
        }

        /// <summary>
        /// WebClient that gives up after Timeout milliseconds, and reports a refused connection as
        /// ConnectFailure, as the phone's runtime does.
        /// </summary>
        public class WebClientWithTimeout : WebClient
        {
            protected int Timeout = 30000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest wr = base.GetWebRequest(address);
                wr.Timeout = Timeout;
                return wr;
            }

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                try
                {
                    return base.GetWebResponse(request);
                }
                catch (WebException e)
                {
                    HttpRequestException h = e.InnerException as HttpRequestException;
                    if (e.Status == WebExceptionStatus.UnknownError && h != null && h.HttpRequestError == HttpRequestError.ConnectionError)
                    {
                        throw new WebException(e.Message, h, WebExceptionStatus.ConnectFailure, null);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// The shorter time-out, for the profile, favourite and registration posts.
        /// </summary>
        public class WebClientWithTimeout2 : WebClientWithTimeout
        {
            public WebClientWithTimeout2()
            {
                Timeout = 15000;
            }
        }
    }
}
