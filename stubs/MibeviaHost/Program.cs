// Stand-in for the MIBEVIA VNODE host program (the scheme operator's servers, which can't be had
// here): the settings are VxConfigurationParameters as Name=value, then the issuer's commands on
// standard input, one a line: transfer <amount> <unit> [reference], balance, exit.
// dotnet run --project stubs/MibeviaHost -- SchemeURI=http://127.0.0.1:8790/ CoinRepository=http://127.0.0.1:8090/ NetworkIPBinding=127.0.0.1 NetworkPort=4713 NetworkPortals=cubenet:127.0.0.1:4713 NetworkServiceName=MIBEVIA NetworkName=MIBEVIA HostDirectory=./mibevia-host AccountLabel=issuer

using Common.Logging;
using DORLERIA.Shell;
using MIBEVIA.Configuration;

namespace MibeviaHost
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            LogContext.Default.AddFollower(new ConsoleLogFollower());
            var settings = new VxConfigurationParameters();
            ShellCommandBinder.Bind(settings, args);
            using (var host = new SchemeHost(settings))
            {
                try
                {
                    await host.Start();
                }
                catch (Exception x)
                {
                    Console.Error.WriteLine("E5375-10: the host did not start: " + x.Message);
                    return 7;
                }
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var tokens = ShellCommandBinder.Tokenize(line);
                    try
                    {
                        if (tokens.Count == 0)
                        {
                            continue;
                        }
                        else if (tokens[0] == "exit")
                        {
                            break;
                        }
                        else if (tokens[0] == "balance")
                        {
                            Console.WriteLine(host.Balance);
                        }
                        else if (tokens[0] == "transfer" && tokens.Count >= 3)
                        {
                            Console.WriteLine(await host.Transfer(tokens[1], tokens[2], tokens.Count > 3 ? string.Join(" ", tokens.Skip(3)) : null));
                        }
                        else
                        {
                            Console.WriteLine("E5375-08: use transfer <amount> <unit> [reference], balance or exit.");
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("E5375-09: " + x.Message);
                    }
                }
            }
            return 0;
        }
    }
}
