// Stand-in for the DIGID sign-in service (with its P4653 credential store and P4671 certificate
// authority), which can't be had here: starts DigidStandIn until Ctrl+C.
// dotnet run --project stubs/Digid -- Port=7101 DataDirectory=./digid

namespace Digid
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Address"] = "127.0.0.1",
                ["Port"] = "7101",
                ["DataDirectory"] = "./digid-data",
            };
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq < 0 || !settings.ContainsKey(arg.Substring(0, eq)))
                {
                    Console.Error.WriteLine("usage: Digid [Address=<ip>] [Port=<port>] [DataDirectory=<folder>]");
                    return 2;
                }
                settings[arg.Substring(0, eq)] = arg.Substring(eq + 1);
            }
            using (DigidStandIn digid = new DigidStandIn())
            {
                digid.Start(settings["Address"], int.Parse(settings["Port"]), settings["DataDirectory"]);
                Console.WriteLine("M5368-01: DIGID stand-in listening on " + digid.BaseUri);
                ManualResetEventSlim stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
