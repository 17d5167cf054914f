/*
 * Stands in for the data behind the servers the app calls: the app's own entry, the schools (their
 * sites' categories and articles) and the places the geocoder knows, read from schools.json.
 */
namespace SOLRANOR.Server
{
    using System.Text.Json;

    /// <summary>
    /// Holds the app entry, region, places and schools that Load reads from one JSON file, matching
    /// property names in any case. Distance applies the haversine formula on a sphere of radius
    /// 6371 km.
    /// </summary>
    public class SchoolData
    {
        public AppInfo App { get; set; }
        public string Region { get; set; }
        public string RegionCode { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public List<Place> Places { get; set; }
        public List<School> Schools { get; set; }

        public static SchoolData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<SchoolData>(File.ReadAllText(path), options);
        }

        /// <summary>
        /// Great-circle distance in kilometres.
        /// </summary>
        public static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double r = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * r / 2), 2)
                + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin((lng2 - lng1) * r / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Sqrt(a));
        }
    }

    public class AppInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string About { get; set; }
    }

    public class Place
    {
        public string Name { get; set; }
        public string PostalCode { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }

    public class School
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Suffix { get; set; }
        public string PostalCode { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public List<Category> Categories { get; set; }
        public List<Article> Articles { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
    }

    public class Article
    {
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public string Body { get; set; }
        public List<string> Categories { get; set; }
    }
}
