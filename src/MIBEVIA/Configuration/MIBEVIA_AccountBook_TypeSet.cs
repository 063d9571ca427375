/*
 * Lists the account book's data types (the block, its record kinds, amounts, signatures,
 * credential data, validator balance and transfer types) as one static array that
 * ITypeSet.GetTypes exposes.
 */
using System;
using System.Collections.Generic;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Validation;
using MIBEVIA.Messages;

namespace MIBEVIA.Configuration
{
	class MIBEVIA_AccountBook_TypeSet : ITypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(Block),
			typeof(ManifestRecord),
			typeof(TransferRecord),
			typeof(ReceiveRecord),
			typeof(ReferenceElement),
			typeof(BailmentDeclaration),
			typeof(Amount),
			typeof(Signature),
			typeof(X509CredentialData),
			typeof(SubjectKeyIdentifierData),
			typeof(ValidatorBalanceTBS),
			typeof(ValidatorBalanceAmounts),
			typeof(TransferCoin),
			typeof(TransferMessage),
			typeof(UnitRestriction),
		};

		public IEnumerable<Type> GetTypes()
		{
			// Returns the shared static array itself, not a copy, so every instance yields the
			// same types.
			return _types;
		}
	}
}
