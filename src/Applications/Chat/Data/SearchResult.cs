/*
 * Row record for one search hit, built of public fields with no logic. Its Actions field carries
 * the same attribute arguments as the Actions fields of SessionStatusResult and
 * AccountHistoryRecord.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Applications.Chat.Data
{
    public class SearchResult
    {
        [ColumnDescriptor("actions", true, null, false, false, "20px", -100, null, null, "header")]
        public List<object> Actions;

        [ColumnDescriptor("chat-item-author", true, null, false, false, null)]
        public string Author;

        /// <summary>
        /// The seven fields from SearchResultURI through Title have no ColumnDescriptor attribute.
        /// </summary>
        public String SearchResultURI;
        public String SubjectURI;
        public String PublicationKind;
        public string PublicationIdentifier;
        public String KindIconRID;
        public String LogoURI;

        public String Title;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public PublicationProperties Properties;

        /// <summary>
        /// Content and source repositories both use RepositoryList, with identical attribute
        /// arguments.
        /// </summary>
        [ColumnDescriptor(null, true, null, false, false, null)]
        public RepositoryList ContentRepositories;
        [ColumnDescriptor(null, true, null, false, false, null)]
        public ContactReferenceCollection Signers;
        [ColumnDescriptor(null, true, null, false, false, null)]
        public RepositoryList SourceRepositories;
    }
}
