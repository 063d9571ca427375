/*
 * Declares a composite type set. It holds eleven message types (error, service status, join,
 * validation, mint and melt requests and responses) in _types and nests the account book set. Two
 * TypeSetSerialization attributes name the AccountBook profile for the nested set, and SLiP with
 * DER encoding.
 */
using System;
using System.Collections.Generic;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Messages;

namespace MIBEVIA.Configuration
{
	[TypeSetSerialization(typeof(MIBEVIA_AccountBook_TypeSet), VXSerializerProfiles.AccountBook)]
	[TypeSetSerialization(VXSerializerProfiles.SLiP, VXSerializerEncoding.DER)]
	class MIBEVIA_Message_TypeSet : ICompositeTypeSet
	{
		// components and messages
		private static readonly Type[] _types = new Type[]
		{
			// messages
			typeof(ErrorIndication),
			typeof(ServiceStatusRequest),
			typeof(ServiceStatusResponse),
			typeof(JoinRequest),
			typeof(JoinResponse),
			typeof(ValidationRequest),
			typeof(ValidationResponse),
			typeof(MintRequest),
			typeof(MintResponse),
			typeof(MeltRequest),
			typeof(MeltResponse),
		};

		public IEnumerable<Type> GetAdditionalTypes()
		{
			return _types;
		}

		public IEnumerable<Type> GetTypes()
		{
			return CompositeTypeSetHelper.GetAllTypes(this);
		}

		public IEnumerable<ITypeSet> GetTypeSets()
		{
			// A new account book set is yielded on each enumeration, but it keeps its types in a
			// static array, so every instance gives the same types.
			yield return new MIBEVIA_AccountBook_TypeSet();
		}
	}
}
