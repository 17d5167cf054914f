/*
 * Stands in for the schools' own web sites and for the article reader: the pages of a school's site
 * (home, article, category), the reader's view of such a page at a text size, the app's page, and a
 * blank PNG placeholder for the school logos.
 */
namespace SOLRANOR.Server
{
    using System.Globalization;
    using System.IO.Compression;
    using System.Net;
    using System.Text;

    public static class Pages
    {
        public class Page
        {
            public string Title;
            public string Body;
        }

        /// <summary>
        /// A page of a school's site: path "" is the home page, "category/slug" a category, any
        /// other a permalink. link turns an address of the site into the address a link points to.
        /// Null when there is no such page.
        /// </summary>
        public static Page Find(School school, string schoolUrl, string path, Func<string, string> link)
        {
            if (path == "")
            {
                var latest = school.Articles.OrderByDescending(a => a.Date).Take(10);
                return new Page { Title = school.Name, Body = "<h1>" + E(school.Name) + "</h1>\n<p>" + E(school.PostalCode) + "</p>\n<h2>Latest articles</h2>\n" + List(latest, schoolUrl, link) };
            }
            if (path.StartsWith("category/"))
            {
                Category c = school.Categories.Find(x => x.Slug == path.Substring(9));
                if (c == null)
                {
                    return null;
                }
                var articles = school.Articles.Where(a => a.Categories.Contains(c.Slug)).OrderByDescending(a => a.Date);
                return new Page { Title = c.Name, Body = "<h1>" + E(c.Name) + "</h1>\n" + List(articles, schoolUrl, link) };
            }
            Article article = school.Articles.Find(a => a.Slug == path);
            if (article == null)
            {
                return null;
            }
            string body = string.Concat(article.Body.Split('\n').Select(p => "<p>" + E(p) + "</p>\n"));
            return new Page { Title = article.Title, Body = "<h1>" + E(article.Title) + "</h1>\n<p><small>" + E(article.Date) + "</small></p>\n" + body + "<p><a href=\"" + E(link(schoolUrl)) + "\">" + E(school.Name) + "</a></p>" };
        }

        static string List(IEnumerable<Article> articles, string schoolUrl, Func<string, string> link)
        {
            var sb = new StringBuilder("<ul>\n");
            foreach (Article a in articles)
            {
                sb.Append("<li><a href=\"" + E(link(schoolUrl + "/" + a.Slug)) + "\">" + E(a.Title) + "</a> <small>" + E(a.Date) + "</small></li>\n");
            }
            return sb.Append("</ul>").ToString();
        }

        /// <summary>
        /// The reader's view: the page at 100% + size * 12.5% of the normal text size.
        /// </summary>
        public static string Reader(Page page, int size)
        {
            string percent = (100 + size * 12.5).ToString(CultureInfo.InvariantCulture);
            return Document(page.Title, page.Body, "body{font-size:" + percent + "%}");
        }

        public static string Document(string title, string body, string style = "")
        {
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + E(title) + "</title>"
                + (style == "" ? "" : "<style>" + style + "</style>") + "</head>\n<body>\n" + body + "\n</body></html>";
        }

        public static string E(string s)
        {
            return WebUtility.HtmlEncode(s);
        }

        /// <summary>
        /// A light grey square PNG of the given size.
        /// </summary>
        public static byte[] BlankPng(int size)
        {
            var raw = new byte[size * (1 + size * 3)];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = i % (1 + size * 3) == 0 ? (byte)0 : (byte)0xE0;
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal))
            {
                z.Write(raw);
            }
            var header = new byte[13];
            WriteInt(header, 0, size);
            WriteInt(header, 4, size);
            header[8] = 8;
            header[9] = 2;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", zipped.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            WriteInt(b, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            WriteInt(b, 8 + data.Length, (int)~crc);
            png.Write(b);
        }

        static void WriteInt(byte[] b, int at, int value)
        {
            b[at] = (byte)(value >> 24);
            b[at + 1] = (byte)(value >> 16);
            b[at + 2] = (byte)(value >> 8);
            b[at + 3] = (byte)value;
        }
    }
}
