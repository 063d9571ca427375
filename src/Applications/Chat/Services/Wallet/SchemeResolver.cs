using System;
using System.IO;
using System.Net.Http;
using System.Xml;
using System.Threading.Tasks;

using DORLERIA;
using DORLERIA.Interfaces;
using Applications.Chat.Services.Wallet.VX;
using Common;


namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// SchemeResolver encloses the static voucher-wallet scheme
	/// resolution task.
	/// </summary>
	internal class SchemeResolver
	{
		#region -- debug support --------------------------------------------
		/// <summary>
		/// M4595-05: @Trace + verbosity flag.
		/// </summary>
		static bool Verbose => ClassTrace.IsTraceEnabled(typeof(SchemeResolver));
	
		/// <summary>
		/// M4595-06: trace shortcut (verbose).
		/// </summary>
		static void Trace(bool condition, string message, params object[] data)
			=> Trace(condition, LogSeverity.debug, message, data);

		/// <summary>
		/// M4595-07: trace shortcut (custom).
		/// </summary>
		static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", nameof(SchemeResolver), message)
					.WithData(data)
					.Submit();
			}
		}
	
		#endregion
		#region -- Interface: public static methods -------------------------

		/// <summary>
		/// M4595-04: locate and validate scheme URI.
		/// </summary>
		public static async Task<Scheme> GetScheme(string schemeuri)
		{
			// Only absolute URIs are accepted, because the manifest location is resolved relative
			// to this URI.
			if (!Uri.TryCreate(schemeuri, UriKind.Absolute, out var uri))
				throw new ArgumentException("E5066-07: scheme URI argument " +
					schemeuri.Quote() + " was malformed.");

			// dispatch on the URI scheme:
			switch (uri.Scheme)
			{
				// Only http and https are handled; any other URI scheme falls through to
				// NotSupportedException.
				case "http": case "https": return await GetSchemeFromWeb(uri);
			}
			throw new NotSupportedException("E5066-06: scheme URI " +
				schemeuri.Quote() + " was not supported.");
		}
		/// <summary>
		/// Get scheme from web location.
		/// </summary>
		private static async Task<Scheme> GetSchemeFromWeb(Uri uri)
		{
			using (var client = new HttpClient())
			{
				var manifesturl = new Uri(uri, "manifest.xml");
				Trace(Verbose, "M5066-08: requesting scheme manifest from " + manifesturl + " ...");
				var response = await client.GetAsync(manifesturl);
				// A non-success HTTP status throws HttpRequestException before any parsing is
				// attempted.
				response.EnsureSuccessStatusCode();
				using (var manifest = await response.Content.ReadAsStreamAsync())
				{
					using (var reader = XmlReader.Create(manifest))
					{
						reader.MoveToContent();
						// The scheme driver is chosen by the namespace URI of the manifest root
						// element, not by its element name; an unknown namespace gives
						// NotSupportedException.
						return GetSchemeForManifestType(reader.NamespaceURI, uri.ToString())
								?? throw new NotSupportedException("E5066-08: voucher-exchange scheme driver for " +
									reader.NamespaceURI.Quote() + " not available.");
					}
				}
			}
		}

		/// <summary>
		/// M4595-08: specific implementation retrieval.
		/// </summary>
		private static Scheme GetSchemeForManifestType(string mnsuri, string schemeuri) => mnsuri switch
		{
			"urn:mibevia.net:scheme" => new MibeViaScheme(schemeuri),
			_ => null,
		};
		#endregion
	}
}
