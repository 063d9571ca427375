using Common;
using CUBE4265;
using CUBE4265.Data;
using DORLERIA.Manifest;
using DORLERIA.Messages.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Messages
{
    /// <summary>
    /// The user's messages: those received in the inbox of the repositories searched, and those
    /// the user sent.
    /// </summary>
    public class MessageManager
    {
        private readonly ICollectionManager _workspace;

        public MessageManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The anchor of the user's inbox, under which messages to the user are published.
        /// </summary>
        public static byte[] GetInboxAnchor(string username)
        {
            return ("inbox:" + username).ToSHA256();
        }

        /// <summary>
        /// The messages received (one for each publication) and sent that match every filter,
        /// sorted, and the page asked for; TotalCount counts them before paging. No Fetch reads
        /// to the end.
        /// </summary>
        public async Task<MessageReadingResult> Read(MessageReadingParameters parameters)
        {
            string user = _workspace.DefaultSecurity?.UserName ?? throw new InvalidOperationException("E5317-01: messages need a user.");
            List<MessageResult> messages = new List<MessageResult>();
            foreach (IRepositoryLocator locator in await PublicationManager.GetSearchRepositories(_workspace))
            {
                messages.AddRange((await Query(locator, GetInboxAnchor(user))).Select(h => Convert(h, user)));
            }
            messages = messages.GroupBy(m => m.PublicationIdentifier).Select(g => g.First()).ToList();
            PublicationManager manager = (PublicationManager)_workspace.GetService<IPublicationManager>();
            foreach (PublicationStatusRecord record in manager.GetRecords(ManifestKind.Message, user))
            {
                if (await GetMessage(record) is MessageResult sent)
                {
                    messages.Add(sent);
                }
            }
            foreach (MessageReadingFilter filter in parameters.Filters ?? new List<MessageReadingFilter>())
            {
                var field = typeof(MessageResult).GetField(filter.Property ?? string.Empty)
                    ?? throw new ArgumentException("E5317-02: message property " + (filter.Property ?? string.Empty).Quote() + " was not supported.");
                messages = messages.Where(m => field.GetValue(m)?.ToString() == filter.Value).ToList();
            }
            var key = typeof(MessageResult).GetField(parameters.SortingKey ?? nameof(MessageResult.PublicationTime))
                ?? throw new ArgumentException("E5317-03: message sorting key " + parameters.SortingKey.Quote() + " was not supported.");
            messages = (parameters.Descending ? messages.OrderByDescending(m => key.GetValue(m)) : messages.OrderBy(m => key.GetValue(m))).ToList();
            return new MessageReadingResult
            {
                TotalCount = messages.Count,
                Messages = messages.Skip(parameters.Offset).Take(parameters.Fetch > 0 ? parameters.Fetch : int.MaxValue).ToList()
            };
        }

        /// <summary>
        /// The message with the publication identifier, or null: the user's own record, else
        /// what the repositories searched hold under its key.
        /// </summary>
        public async Task<MessageResult> GetMessage(string pid)
        {
            PublicationStatusRecord record = await _workspace.GetService<IPublicationManager>().Search(pid);
            return record == null ? null : await GetMessage(record);
        }

        private async Task<MessageResult> GetMessage(PublicationStatusRecord record)
        {
            string user = _workspace.DefaultSecurity?.UserName;
            foreach (IRepositoryLocator locator in record.Repositories.Select(RepositoryManager.Lookup))
            {
                PublicationManifestHeader header = (await Query(locator, record.PublicationIdentifier.ToSHA256())).FirstOrDefault(h => h.PublicationIdentifier == record.PublicationIdentifier);
                if (header != null)
                {
                    return Convert(header, user);
                }
            }
            return null;
        }

        /// <summary>
        /// The message headers under the anchor, each made known to the cache; a repository that
        /// fails gives none.
        /// </summary>
        private async Task<List<PublicationManifestHeader>> Query(IRepositoryLocator locator, byte[] anchor)
        {
            List<PublicationManifestHeader> result = new List<PublicationManifestHeader>();
            try
            {
                foreach (AttachResult attachment in await locator.QueryAll(_workspace.DefaultSecurity, anchor, PublicationManager.HeaderContentType))
                {
                    PublicationManifestHeader header = CUBE4265Factory.GetSerializer().DeserializeFromBuffer<PublicationManifestHeader>(attachment.Content);
                    if (header.Kind == nameof(ManifestKind.Message))
                    {
                        header.Signatures = attachment.Signatures;
                        PublicationCacheManifestSource.Instance.Register(header, locator);
                        result.Add(header);
                    }
                }
            }
            catch (Exception x)
            {
                Log.CreateWarning().WithHeader("W5317-04: repository {0} gave no messages: {1}", locator.Location, x.Message).Submit();
            }
            return result;
        }

        private static MessageResult Convert(PublicationManifestHeader header, string user)
        {
            return new MessageResult
            {
                PublicationIdentifier = header.PublicationIdentifier,
                DisplayName = header.DisplayName,
                SignerUserName = header.Signatures?.FirstOrDefault()?.UserName ?? header.Author,
                Recipient = header.Recipient,
                PublicationTime = header.PublicationTime,
                MessageIntent = header.MessageIntent,
                CollectionURI = header.CollectionURI,
                CollectionTemplate = header.CollectionTemplate,
                ContentKey = header.ContentKey,
                Disposition = header.Author == user ? MessageDisposition.Sent : MessageDisposition.Received,
                ConversationRoot = header.References?.FirstOrDefault(r => r.Relation == "ConversationRoot")?.PublicationIdentifier,
                InResponseTo = header.References?.FirstOrDefault(r => r.Relation == "InResponseTo")?.PublicationIdentifier
            };
        }
    }
}
