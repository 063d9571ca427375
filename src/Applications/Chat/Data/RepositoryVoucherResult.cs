/*
 * Result record of public fields with no logic. Capacity and quota figures are strings, and the
 * four bool flags read false unless set.
 */
using System;

namespace Applications.Chat.Data
{
    public class RepositoryVoucherResult
    {
        public string Repository;
        public string UserName;
        public string CapacityLimit;
        public string CapacityPurchased;
        public string QuotaLimit;
        public string QuotaPurchased;
        public bool FromVoucher;
        public string ErrorMessage;
        public bool CanPurchase;
        public String IndicationRID;
        public bool IsPurchaseSupported;
        public bool PurchaseSuccessful;
    }
}
