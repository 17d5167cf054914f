// Base of the tests that drive the app: the server replacement on a free loopback port, keeping its
// Store in the data folder as the phone program does, the app's settings pointed at it, and a phone
// with a fresh data folder. The phone's host is one per process,
// so the tests run one at a time.
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;
using SOLRANOR.Device;
using SOLRANOR.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRANOR.Tests
{
    public abstract class PhoneTest : IDisposable
    {
        protected SchoolServer Server;
        protected readonly string DataDir;
        protected Phone Phone;

        protected PhoneTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "solranor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Server = SchoolServer.Start("http://127.0.0.1:0/", Path.Combine(DataDir, "server.json"));
            SH101Settings.ServerAddress = Server.Url;
        }

        protected string Aldenmoor => Server.Url + "schools/aldenmoor-high";

        /// <summary>Starts (or restarts) the app on the same data folder and waits for it to settle.</summary>
        protected string Start()
        {
            Phone?.Quit();
            Phone = new Phone(DataDir);
            Phone.WaitIdle();
            return Phone.Screen();
        }

        /// <summary>Runs the actions in turn, waiting for the app after each; returns the last screen.</summary>
        protected string Do(params string[] actions)
        {
            foreach (var a in actions)
            {
                Phone.Do(a);
                Phone.WaitIdle();
            }
            return Phone.Screen();
        }

        protected string Current => Phone.Activity?.GetType().Name;

        /// <summary>A first start near Aldenmoor, location granted: the welcome screen.</summary>
        protected string FirstStart()
        {
            Start();
            Do("location 52.1 10.0", "grant");
            Assert.True(Phone.WaitFor(() => Current == "ActivityWelcome"));
            return Phone.Screen();
        }

        /// <summary>A new user who registers Aldenmoor High School from the finder: ActivityNotification.</summary>
        protected string Register()
        {
            FirstStart();
            Do("tap Get started", "tap Aldenmoor High School");
            Assert.True(Phone.WaitFor(() => Current == "ActivityNotification"));
            return Phone.Screen();
        }

        /// <summary>A registered device started again: the reading screen at the school's home.</summary>
        protected string Reading()
        {
            Register();
            return Start();
        }

        /// <summary>An address on a loopback port that nothing listens on.</summary>
        protected static string FreeUrl()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            return url;
        }

        /// <summary>
        /// Listens on url and answers each request whose path signIn holds for with a network's
        /// sign-in page; it passes the others on to the server, under its own address.
        /// </summary>
        protected HttpListener SignInPage(string url, Func<string, bool> signIn)
        {
            var front = new HttpListener();
            front.Prefixes.Add(url);
            front.Start();
            Task.Run(async () =>
            {
                using var client = new HttpClient();
                while (true)
                {
                    HttpListenerContext c = await front.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes("<html><body>Sign in to the network</body></html>");
                    if (!signIn(c.Request.Url.AbsolutePath))
                    {
                        var req = new HttpRequestMessage(new HttpMethod(c.Request.HttpMethod), Server.Url + c.Request.RawUrl.TrimStart('/'));
                        req.Headers.Host = c.Request.Url.Authority;
                        HttpResponseMessage res = await client.SendAsync(req);
                        c.Response.StatusCode = (int)res.StatusCode;
                        body = await res.Content.ReadAsByteArrayAsync();
                    }
                    c.Response.OutputStream.Write(body);
                    c.Response.Close();
                }
            });
            return front;
        }

        /// <summary>The connection string of the app's database.</summary>
        string Database => "Data Source=" + Path.Combine(DataDir, "Documents", "db_dalleno.db");

        /// <summary>Runs a query on the app's database.</summary>
        protected DataTable Query(string sql)
        {
            var ds = new DataSet();
            using (var conn = new SqliteConnection(Database))
            using (var cmd = new SqliteCommand(sql, conn))
                new SqliteDataAdapter(cmd).Fill(ds);
            return ds.Tables[0];
        }

        /// <summary>Runs a statement on the app's database, with values as @p0, @p1, ...</summary>
        protected void Exec(string sql, params string[] values)
        {
            using (var conn = new SqliteConnection(Database))
            using (var cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Phone?.Quit();
            Server.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
