/*
 * Row record for one repository connection, made of public fields carrying ColumnDescriptor
 * attributes and no logic. The attribute's second argument is true on seven fields (Actions,
 * Location, Owner, IsConnected, ConnectedAs, CapacityAvailable and QuotaUsed) and false on every
 * other field. Unset references stay null, bools false and numbers zero.
 */
using System;
using System.Collections.Generic;
using CFS.Commands.Errors;
using DORLERIA;
using Common;

namespace Applications.Chat.Data
{
    public class RepositoryConnectionStatus
    {
        /// <summary>
        /// Actions, Location and IsConnected are the three fields using the long attribute form
        /// that ends in "header"; the list stays null until assigned.
        /// </summary>
        [ColumnDescriptor("actions", true, null, false, false, "20px", 0, null, null, "header")]
        public List<object> Actions;
        [ColumnDescriptor("repository-uri", true, null, false, false, "6cm", 0, null, null, "header")]
        public string  Location;
        /// <summary>
        /// Its descriptor is "uri", unlike the "repository-uri" descriptor on Location.
        /// </summary>
        [ColumnDescriptor("uri", false, null, false, false, null)]
        public string  LocationURL;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  DisplayName;
        /// <summary>
        /// Owner and ConnectedAs use identical attribute arguments, both with the "contact-view"
        /// descriptor.
        /// </summary>
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string  Owner;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  LogoURI;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  SessionIdentifier;
        [ColumnDescriptor("connection-status", true, null, false, false, "24px", 0, null, "", "header")]
        public bool   IsConnected;
        [ColumnDescriptor(null, false, null, false, false, "24px")]
        public bool   IsWritable;
        [ColumnDescriptor(null, false, null, false, false, "12mm")]
        public string GeneralAccess;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public ErrorInfo Error;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string Implementation;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string StorageKey;
        /// <summary>
        /// The two quota counts are Int64 values, while the capacity and quota fields further down
        /// are strings. All seven of these fields pass "right" as the third argument.
        /// </summary>
        [ColumnDescriptor(null, false, "right", false, false, null)]
        public Int64  ActiveQuota;
        [ColumnDescriptor(null, false, "right", false, false, null)]
        public Int64  AssertedQuota;
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string  ConnectedAs;
        [ColumnDescriptor(null, true, "right", false, false, null)]
        public string  CapacityAvailable;
        [ColumnDescriptor(null, false, "right", false, false, null)]
        public string CapacityPurchased;
        [ColumnDescriptor(null, false, "right", false, false, null)]
        public string CapacityUsed;
        [ColumnDescriptor(null, false, "right", false, false, null)]
        public string QuotaAsserted;
        [ColumnDescriptor(null, true, "right", false, false, null)]
        public string QuotaUsed;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string Disposition;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public int SearchPriority;
    }
}
