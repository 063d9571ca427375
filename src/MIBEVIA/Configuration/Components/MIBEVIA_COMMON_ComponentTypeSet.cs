using System;
using MIBEVIA.Configuration;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Host;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using MIBEVIA.Services;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Configuration.Components
{
	/// <summary>
	/// Lists the essential types/elements for the in-place file serialization utility, message/context serializer
	/// and trace log.
	/// This component lists only the MIBEVIA components WITHOUT the message service (network), certificate store,
	/// and notification relay services.
	/// </summary>
	internal class MIBEVIA_COMMON_ComponentTypeSet
	{
		/// <summary>
		/// Loading each listed type pulls its assembly in; ISchemeManager is listed twice, so
		/// anything that reads this list must put up with a duplicate.
		/// </summary>
		private static readonly Type[] _types = new Type[] 
		{
			// serializable types
			typeof(MIBEVIA_Message_TypeSet),
			typeof(MIBEVIA_AccountBook_TypeSet),
			typeof(MIBEVIA_ConsensusAttachment_TypeSet),
			// core services and components
			typeof(MinterService),
			typeof(ValidatorService),
			// additional services and components
			typeof(VxConfigurationParameters),
			typeof(ICredentialX509),
			typeof(MibeViaTraceFlag),
			typeof(RecordConverter),
			typeof(AccountOpenParameters),
			typeof(AccountTransactionInfo),
			typeof(AccountBase),
			typeof(IBlockInfo),
			typeof(BlockConverter),
			typeof(SecurityConverter),
			
			// components
			typeof(ISchemeManager),
			typeof(ISchemeService),
			typeof(ISchemeManager),
			typeof(VxDerSerializer),
			typeof(MinterGroupSummary),
			typeof(NetworkConverter),
			typeof(TransferDecoder),
			typeof(CoinInfo),
			// exceptions
			typeof(MembershipException),
		};
	}
}
