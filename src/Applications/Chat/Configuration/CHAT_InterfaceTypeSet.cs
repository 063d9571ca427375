/*
 * Declares the data types that make up the chat interface and hands them out through
 * ITypeSet.GetTypes. They sit in one static array: record-set paging and filtering, path segments,
 * read, write, create and status commands with their results, and publication, contact, manifest,
 * repository, search, upload, access-control and security records. After those come a secondary
 * API of command IDs, notifications and UI logging, then wallet, DIGID, URI, mount, service,
 * dashboard, posting, keyword and publisher types. A caller asks for the sequence and gets the
 * same array instance on every call.
 */
using System;
using System.Collections.Generic;
using Applications.Chat;
using Applications.Chat.Data;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Data.DIGID;
using Applications.Chat.Data.URIs;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Data;
using CFS.Commands;
using CFS.Commands.Database;
using CFS.Commands.Database.Parameters;
using CFS.Commands.Database.Results;
using CFS.Commands.Errors;
using Dashboard = Applications.Chat.Data.Dashboard;

using Common;

namespace Applications.Chat.Configuration
{
  /// <summary>
  /// Implements ITypeSet, so code that works with that interface can take the chat interface types
  /// without naming this class; the class is internal, so it can only be reached inside its
  /// assembly.
  /// </summary>
  internal class CHAT_InterfaceTypeSet : ITypeSet
  {
    /// <summary>
    /// Returns the static array itself as IEnumerable&lt;Type&gt;, with no copy or filter, so every
    /// call yields the same elements in the same order as the initializer, including any duplicates
    /// that were listed.
    /// </summary>
    public IEnumerable<Type> GetTypes() => _types;

    /// <summary>
    /// Built once, when the class is first used. The comments inside split the list into a primary
    /// API, a secondary API and wallet types. Nested dashboard bucket types are reached through the
    /// Dashboard alias among the using directives, while DashboardBucket itself is named without a
    /// qualifier, and PublicationHistoryRecord is written with its full DORLERIA.Publications.Data
    /// namespace. To add a type to the interface, add its typeof here and import its namespace
    /// above; GetTypes picks it up with no further change.
    /// </summary>
    private static readonly Type[] _types = {
      typeof(RecordSetPaginationResult), typeof(RecordSetPaginationParameters), typeof(RecordSetFilterArgument),
      typeof(RecordSetFilteringParameters), typeof(RecordSetDescriptor),
       
      typeof(ChatPathSegment), typeof(ChatPathSegmentList), 
      
      typeof(ChatItemData),
      typeof(ChatReadResult), typeof(ChatErrorInfo),
      typeof(ChatReadCommand), typeof(ChatRenderingParameters),
      typeof(ChatWriteCommand), typeof(ChatWriteResult),

      typeof(ChatCreateCommand), typeof(ChatCreateResult),

      typeof(ChatStatusCommand), typeof(PropertiesResult),
      typeof(CertificateDisposition), typeof(CertificateStatus), typeof(FileProperties), typeof(PublicationProperties),

      typeof(PublicationStatus), typeof(PublicationStatusCollection),
      
      typeof(ContactRecord), typeof(ContactCollection),
      typeof(ManifestResult), typeof(ManifestCollection), 
      
      typeof(ChatManifestCommand),
      
      typeof(RepositoryCollection),
      typeof(RepositoryConnectionStatus),
      
      typeof(CollectionTemplateDescriptor), typeof(CollectionTemplateCollection), typeof(CollectionProperties),
      
      typeof(SearchCommand), typeof(SearchResult), typeof(SearchResultCollection),
      typeof(FileUploadResult), typeof(FileUploadResultCollection),
      typeof(AccessControlEntry), typeof(AccessControlCollection),
      typeof(SessionStatusResult),
      typeof(SecurityStatusCollection), typeof(SecurityContainerResult), typeof(SecurityContainerCollection),
      typeof(AuthenticationProvider), typeof(AuthenticationProviderListing), typeof(AuthenticationSettings),

      // secondry API
      typeof(ChatCommandID), typeof(ActionCommandIDList), typeof(NotificationIndication), typeof(NotificationStatus),
      typeof(UILogMessage), typeof(UILogMessageCollection), typeof(UILogResult),
      typeof(ExceptionErrorInfo),

      typeof(CollectionStatus),
      typeof(SecurityStatusResult),

      typeof(MessageHeader), typeof(MessageCollection),

      typeof(ContactReference), 
      
      typeof(PublicationReference), 
      
      typeof(ChangeNotificationRecord), typeof(ChangeNotificationCollection),
      typeof(UIStatusIndication),
      typeof(SecurityCommand),
      typeof(CredentialStatus),
      typeof(CredentialExportResult),

      // Wallet
      typeof(ChatWalletCommand),
      typeof(VoucherAmount),
      typeof(AccountInfo), typeof(AccountInfoCollection), 
      typeof(WalletStatusResult),
      typeof(VoucherSchemeInfo), typeof(VoucherSchemeInfoCollection),
      typeof(AccountDisposition), 
      typeof(VoucherUnitDescriptor), typeof(VoucherUnitCollection),
      typeof(TransferResult), typeof(TransferStatus),
      typeof(AccountHistoryRecord), typeof(AccountHistoryCollection),
      typeof(ReceiveDecodeResult), typeof(ReceiveStatus), typeof(ReceiveResult),

      typeof(MessageAttachment), 
      
      typeof(WalletElement), 
      typeof(WalletCaptureResult),
      typeof(WalletCoinStatus), 
      typeof(WalletTransferReport), 
      typeof(WalletReportCollection),
      typeof(WalletCoinTransferredTo),
      typeof(WalletAccountParameters),

      typeof(UriInfoResult),
      
      typeof(DigidDisposition), typeof(DigidStatusResult),
      typeof(CredentialSource),
      typeof(ChatAttachmentResult),
      typeof(UriItem), typeof(UriCollection), typeof(RepositoryUri),

      typeof(MountStatusRecord), typeof(MountStatusCollection), typeof(MountCommand), 
      typeof(MountResult),

      typeof(ServiceDescriptor), typeof(ServiceCollection),

      typeof(DashboardBucket),
      typeof(WorkspaceBucketCollection), typeof(WorkspaceBucketQuery), 
      typeof(Dashboard.SomeDashboardBucket), typeof(Dashboard.CollectionBucket),
      typeof(Dashboard.ContactBucket), typeof(Dashboard.RepositoryBucket),
      typeof(RepositoryVoucherCommand), typeof(RepositoryVoucherResult),

      typeof(PostingRecord), typeof(PostingCollection),
      typeof(PublicationRewardResult),
      
      typeof(ChatIndication),
      
      typeof(ContactNameList), 
      
      typeof(CertificateList),
  
      typeof(WorkspaceStatus),
      
      typeof(RepositoryAdvertisement), typeof(RepositoryAdvertisementCollection),
      typeof(VxUriNotification), typeof(NotificationCollection),
      
      typeof(PublicationStatusRecord), typeof(PublicationStatusResult),
      typeof(DORLERIA.Publications.Data.PublicationHistoryRecord),
      typeof(PublicationEventKind), 
      typeof(Dashboard.PostingBucket), 
      typeof(Dashboard.MessageBucket),
      
      typeof(CredentialTransferParameters), 
      
      typeof(ContactImportParameters), 
      
      typeof(KeywordInfo), typeof(KeywordInfoCollection),
      typeof(WorkspaceUriItem), 
      
      typeof(PublisherStatus), typeof(PublisherStatusCollection),
      
    };
  }
}
