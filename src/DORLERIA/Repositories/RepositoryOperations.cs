using Common;
using CUBE4265.Data;
using CUBE4265.Serialization;
using Security.Context;

namespace DORLERIA.Repositories
{
    public static class RepositoryOperations
    {
        public const string VoucherControlContentType = "cube/voucher-control";

        /// <summary>
        /// A voucher request (the action, e.g. <c>voucher-push</c>) as a manifest of the
        /// repository, and the repository's answer.
        /// </summary>
        public static async Task<VoucherControl> Control(this IRepositoryLocator locator, ISecurityContext security, string action, VoucherControl control)
        {
            ICUBEBinarySerializer serializer = CUBE4265.CUBE4265Factory.GetSerializer();
            ManifestResponse response = await locator.Connect(security).Manifest(new ManifestRequest
            {
                Action = action,
                ContentType = VoucherControlContentType,
                Content = serializer.SerializeToArray(control)
            });
            if (response?.Content == null)
            {
                throw new InvalidDataException("E5312-03: repository " + locator.Location.Quote() + " gave no answer to " + action + ".");
            }
            return serializer.DeserializeFromBuffer<VoucherControl>(response.Content);
        }
    }
}
