/*
 * Collects the validator and minter network node types, the client node and its factory, and
 * SchemeAuthority into one private, static, read-only type array.
 */
using System;
using MIBEVIA.Configuration;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Host;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Network;
using MIBEVIA.Network.Services;
using MIBEVIA.Serialization;
using MIBEVIA.Services;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Configuration.Components
{
	class MIBEVIA_SERVICES_ComponentTypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			// network client-node implementations
			typeof(ValidatorNetworkNode),
			typeof(MinterNetworkNode),
			typeof(VxClientNode),
			typeof(VxClientFactory),
			// SLIP 0001 (draft)
			typeof(SchemeAuthority),
		};
	}
}
