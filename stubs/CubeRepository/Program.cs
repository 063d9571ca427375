// Stand-in for the CUBE4365 repository service, which can't be had here: starts
// CubeRepositoryServer on the given URL (name and owner follow) until Ctrl+C.
// dotnet run --project stubs/CubeRepository -- http://127.0.0.1:8090/ Local alice@example.org

namespace CubeRepository
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CubeRepository <url> [name] [owner]");
                return 2;
            }
            using (CubeRepositoryServer server = new CubeRepositoryServer(args[0], args.Length > 1 ? args[1] : "Local", args.Length > 2 ? args[2] : null))
            {
                server.Start();
                Console.WriteLine("M5314-01: repository " + server.Name + " listening on " + server.Url);
                ManualResetEventSlim stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
