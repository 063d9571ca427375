/*
 * Wallet account record of public fields with ColumnDescriptor attributes, plus an internal Clone.
 * ErrorMessage is the only field without an attribute.
 */
using Common;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
    public class AccountInfo
    {
        [ColumnDescriptor("account-label", true, null, false, false, "150px", 0, null, null, "header")]
        public string    AccountLabel;
        [ColumnDescriptor("uri-info", false, null, false, false, null)]
        public string  AccountURI;
        [ColumnDescriptor("actions", true, null, false, false, "22px", -10, null, null, "header")]
        public List<object> Actions;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public string  FileName;
        [ColumnDescriptor("uri", false, null, false, false, null)]
        public string  SchemeURI;
        [ColumnDescriptor("text-resource", false, null, false, false, null)]
        public string  SchemeHeaderRID;
        [ColumnDescriptor(null, true, "right", false, false, null, 99, null, null, "header")]
        public VoucherAmount Balance;
        [ColumnDescriptor("contact-view", true, null, false, false, null)]
        public string  OwnerUPN;
        [ColumnDescriptor(null, false, null, false, false, null)]
        public AccountDisposition Disposition;
        [ColumnDescriptor("text-resource", true, null, false, false, null)]
        public string  DispositionRID;
        [ColumnDescriptor(null, true, null, false, false, null)]
        public string  VoucherKind;
        public string  ErrorMessage;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the clone gets its own field slots, but Actions
        /// and Balance still point to the same list and VoucherAmount objects. Changing
        /// Balance.AmountText on one therefore shows on the other, while reassigning a field does
        /// not.
        /// </summary>
        internal AccountInfo Clone() => (AccountInfo)MemberwiseClone();
    }
}
