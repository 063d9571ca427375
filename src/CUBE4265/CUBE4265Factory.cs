using System;
using System.Collections.Generic;
using System.Reflection;
using Common;
using CUBE4265.Serialization;
using CUBE4265.Factory;

namespace CUBE4265
{
	/// <summary>
	/// This class serves as a factory for instantiating relevant CUBE objects for in-process and remote integrations, including the use of a gateway.
	/// </summary>
	public static class CUBE4265Factory
	{
		/// <summary>
		/// Builds a client for an endpoint whose scheme is not built in.
		/// </summary>
		public delegate ICUBE4365Client ClientFactory(Uri uri, object credential);

		static readonly Dictionary<string, ClientFactory> _factories = new Dictionary<string, ClientFactory>();

		const string ContingentManagerTypeName = "BRIVOTEC.Consensus.Client.CubeContingentManager";
		/// <summary>
		/// Set before registration runs, so a failing driver registration is not tried again; the
		/// flag has no lock, so concurrent first calls may both register.
		/// </summary>
		static bool _wascutyregistered;

		public static void RegisterFactory(string scheme, ClientFactory factory)
		{
			lock(_factories)
			{
				// Add throws if the scheme is already registered, and built-in schemes such as
				// http never reach this table.
				_factories.Add(scheme, factory);
			}
		}

		/// <summary>
		/// Obtains the default CUBE binary serializer.
		/// </summary>
		/// <returns>Binary serializer instance.</returns>
		public static ICUBEBinarySerializer GetSerializer()
		{
			return new CUBE4450Serializer();
		}

		/// <summary>
		/// Resolve the CUBE client proxy supporting the actual remote communications (or localized operation) with the given repository.
		/// </summary>
		/// <param name="epuri">Repository endpoint URI.</param>
		/// <returns>CUBE client proxy instance.</returns>
		public static ICUBE4365Client GetClient(string epuri, object credential = null)
		{
			ICUBE4365Client client = null;

			InitializeCubeUnityFactory();

			if (Uri.TryCreate(epuri, UriKind.Absolute, out var endpoint))
			{
				Type iface = null;
				Type type = null;
				switch (endpoint.Scheme)
				{
					case "http":
					case "https":
						iface = typeof(ICubeHttpClient);
						break;

					case "crrp":
						iface = typeof(ICubeNetClient);
						break;

					case "cube":
						throw new NotImplementedException("E5239-08: TODO: resolve cube scheme!");

					default:
						ClientFactory factory;
						bool found;
						// Read under the lock that guards RegisterFactory.
						lock(_factories)
						{
							found = _factories.TryGetValue(endpoint.Scheme, out factory);
						}
						if (found)
						{
							client = CreateFromSchemeFactory(endpoint, credential, factory);
							break;
						}
						throw new NotSupportedException("E5166-09: repository endpoint scheme " + endpoint.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
				}
				// Built-in schemes reach here with no client and are resolved from the object
				// factory by interface.
				if(null == client) // not instantiated from an application plugin
				{ 
					type = ObjectFactory.TryGetInstanceType(iface);
					if (null == type)
					{
						throw new NotSupportedException("E5166-10: CUBE driver implementation for " + iface.Name.SQLIDQuote() + " was not found.");
					}
					client = (ICUBE4365Client)Activator.CreateInstance(type);
				}
				// The location is stamped with the caller's original string, not the normalised
				// Uri.
				client.Credential = credential; // just assign here for diagnostic purposes.
				client.Location = epuri; // stamp the proxy client with the URI spec.
			}
			else
			{
				throw new ArgumentException("E5166-08: repository endpoint URI expected.");
			}
			return client;
		}

		private static ICUBE4365Client CreateFromSchemeFactory(Uri uri, object credential, ClientFactory cf)
		{
			return cf.Invoke(uri, credential);
		}

		private static void InitializeCubeUnityFactory()
		{
			if (false == _wascutyregistered)// not initialized, create the cube (CUT) protocol objects.
			{
				_wascutyregistered = true;
				// resolve CUT Client Contingency Manager type
				PartialTypeResolver.TryResolve(ContingentManagerTypeName, typeof(CUBE4265Factory).Assembly.GetTypes(), out var type);
				var register = type?.GetMethod("RegisterDriver", BindingFlags.Static | BindingFlags.Public);
				if (null != register)
				{
					register.Invoke(null, new object[] { });
				}
				else
				{
					Log.Warning("W5239-12: driver registration unavailable.");
				}
			}
		}
	}
}
