/*
 * Turns a 'cubenet:host[:port]' URI into a 'host:port' string, resolving a DNS name to an address
 * and defaulting the port to 4713. Any failure inside the try is wrapped in an
 * ApplicationException. When nothrow is set, the failure is instead logged as a warning and null
 * is returned.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common;

namespace MIBEVIA.Converters
{
    public static class NetworkConverter
    {
        public static async Task<string> ConvertEndpointURI(string ep, bool nothrow = false)
        {
            // The Uri constructor runs before the try, so an unparsable string throws
            // UriFormatException to the caller even when nothrow is set.
            var uri = new Uri(ep);
            try
            {
                if ("cubenet" == uri.Scheme)
                {
                    // Hosts may hold only letters, digits, dots and hyphens, so a bracketed IPv6
                    // literal doesn't match and ends in the malformed error.
                    var match = Regex.Match(ep, @"^cubenet:(?<host>[a-zA-Z0-9.-]+)(?::(?<port>\d+))?$");
                    if (match.Success)
                    {
                        var grp = match.Groups["port"];
                        var host = match.Groups["host"].Value;
                        var port = (grp.Success) ? grp.Value : "4713";
                        // A literal IPv4 address is kept as written; only names go to DNS.
                        if (!IPAddress.TryParse(host, out var ip))
                        {
                            var addrs = await Dns.GetHostAddressesAsync(host);
                            if (0 == addrs.Length)
                                throw new ApplicationException("E5087-20: DNS name " + host.Quote() + " was not resolved.");
                            // Only the first resolved address is used, and it may be either IPv4
                            // or IPv6; an IPv6 address is bracketed so the port stays apart.
                            host = addrs[0].AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + addrs[0] + "]" : addrs[0].ToString();
                        }
                        return host + ":" + port;
                    }
                    throw new ArgumentException("E5087-11: network URI " + uri.Scheme.Quote() + " was malformed.");
                }
                throw new ArgumentException("E5087-09: URI scheme " + uri.Scheme.Quote() + " was not supported.");
            }
            catch (Exception xe)
            {
                // The warning and the wrapping exception share code E5087-21, and only the warning
                // names the endpoint.
                if (nothrow)
                {
                    Log.CreateWarning()
                        .WithHeader("E5087-21: network endpoint " + ep.Quote() + " conversion failed:")
                        .WithExceptionData(xe)
                        .Submit();
                    return null;
                }
                throw new ApplicationException("E5087-21: network endpoint conversion failed:", xe);
            }
        }
    }
}
