/*
 * Status snapshot of a client binding: tag, availability, validator and minter counts, unavailable
 * services and errors. Clone copies fields shallowly, so the copy shares the same Errors list.
 */
using System.Collections.Generic;

namespace MIBEVIA.Data.Network
{
    public class ClientBindingStatus
    {
        public string Tag;
        public bool IsAvailable;
        public int NumberOfValidators;
        public int NumberOfMinters;
        public int UnavailableServices;
        public List<System.Exception> Errors;

        /// <summary>現在のオブジェクトのシャローコピーを生成します。</summary> 
        /// <returns>現在の Object のシャロー コピー。</returns> 
        public ClientBindingStatus Clone()
        {
            return (ClientBindingStatus)MemberwiseClone();
        }
    }
}
