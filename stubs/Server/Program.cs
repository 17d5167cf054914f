/*
 * Runs the replacement of the app's servers alone:
 * dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
 * (default: the SOLRANOR_SERVER environment variable, else http://127.0.0.1:5080/). Ctrl+C stops it.
 */
namespace SOLRANOR.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--urls");
            string url = i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable("SOLRANOR_SERVER") ?? "http://127.0.0.1:5080/";
            using (SchoolServer server = SchoolServer.Start(url))
            {
                Console.Error.WriteLine("Listening on " + server.Url);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }
        }
    }
}
