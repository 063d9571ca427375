/*
 * Exposes the five consensus attachment types, from account registration to service membership, as
 * one shared static array through ITypeSet.
 */
using System;
using System.Collections.Generic;
using Common;
using MIBEVIA.Data.Consensus;

namespace MIBEVIA.Configuration
{
	class MIBEVIA_ConsensusAttachment_TypeSet : ITypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(AccountRegistration),
			typeof(AccountState),
			typeof(CoinInFlight),
			typeof(CoinReceipt),
			typeof(ServiceMembership),
		};

		public IEnumerable<Type> GetTypes()
		{
			return _types;
		}
	}
}
