// The stand-in phone as a program: starts the server replacement (unless --no-server; it keeps what
// the app sends in server.json in the data folder) and the app,
// then reads the user's actions from standard input, one a line, printing the screen after each.
namespace SOLRANOR.Device
{
    public static class Program
    {
        static IDisposable StartServer(string data) => SOLRANOR.Server.SchoolServer.Start(SH101Settings.ServerAddress, Path.Combine(data, "server.json"));

        public static int Main(string[] args)
        {
            string data = "phone-data";
            bool server = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--no-server") server = false;
                else { Console.Error.WriteLine("usage: Device [--data <folder>] [--no-server]"); return 2; }
            }
            Directory.CreateDirectory(data);
            using var srv = server ? StartServer(data) : null;
            var phone = new Phone(data);
            phone.WaitIdle();
            Console.WriteLine(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                try { Console.WriteLine(phone.Do(line)); }
                catch (InvalidOperationException e) { Console.WriteLine("error: " + e.Message); }
                Console.WriteLine();
            }
            phone.Quit();
            return 0;
        }
    }
}
