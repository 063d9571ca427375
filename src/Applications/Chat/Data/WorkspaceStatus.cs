/*
 * Workspace status record of public fields with no logic. Description and the three bool flags
 * have no ColumnDescriptor and default to null and false.
 */
using Common;

namespace Applications.Chat.Data
{
    public class WorkspaceStatus
    {
        [ColumnDescriptor("uri-info", true, null, false, false, null)]
        public string CollectionURI;
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string DefaultUserName;
        [ColumnDescriptor("chat-display-name", true, null, false, false, null)]
        public string DisplayName;
        public string Description;
        public bool IsCatalogConfigured;
        public bool IsInventoryAvailable;
        public bool IsUserPublished;
        /// <summary>
        /// MasterLocation and CatalogLocation share identical "repository-uri" attribute arguments.
        /// </summary>
        [ColumnDescriptor("repository-uri", true, null, false, false, null)]
        public string MasterLocation;
        [ColumnDescriptor("repository-uri", true, null, false, false, null)]
        public string CatalogLocation;
    }
}
