/*
 * Session status record of public fields with no logic; Indications holds ChatIndication items and
 * stays null until assigned.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Common;

namespace Applications.Chat.Data
{
    public class SessionStatusResult
    {
        [ColumnDescriptor("actions", true, null, false, false, "20px", -100, null, null, "header")]
        public List<object> Actions;

        /// <summary>
        /// DisplayName and Indications are the only fields without a ColumnDescriptor attribute.
        /// </summary>
        public string  DisplayName;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  SecurityImplementation;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public bool    IsInventoryAvailable;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public bool    CanInventoryBeMounted;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  SecurityDirectory;
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string  ActiveUPN;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  ContactURI;
        /// <summary>
        /// The home and default repository URIs share the "repository-uri" descriptor but differ in
        /// the second argument: true here, false for DefaultRepositoryURI.
        /// </summary>
        [ColumnDescriptor("repository-uri", true, null, false, false, null)]
        public string HomeRepositoryURI;
        [ColumnDescriptor("repository-uri", false, null, false, false, null)]
        public string DefaultRepositoryURI;
        public List<ChatIndication> Indications;
    }
}
