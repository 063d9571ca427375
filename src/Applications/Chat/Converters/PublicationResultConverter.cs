/*
 * Flattens publication results into a status collection. PublicationResultExpander groups the
 * results into buckets, and each bucket becomes one status carrying its binding's repository URI,
 * its publication time in round-trip format, and its content and anchor keys via To20String.
 */
using System;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Applications.Chat.Data;
using Common;

namespace Applications.Chat.Converters {
  internal class PublicationResultConverter {
    public static PublicationStatusCollection Convert(IEnumerable<PublicationResult> arguments) {
      return new PublicationStatusCollection {
         Publications = PublicationResultExpander.GetBuckets(arguments).Select(ConvertBucket).ToList()
      };
    }
    
    private static PublicationStatus ConvertBucket(PublicationResultBucket bucket) {
      return new PublicationStatus {
        RepositoryURI = bucket.Binding.RepositoryURI,
        PublicationTimeRT = bucket.Binding.PublicationTime.ToString("O"),
        ContentKey20 = bucket.Publication.ContentKey.To20String(),
        AnchorKey20 = bucket.Binding.AnchorKey.To20String(),
      };
    }
  }
}
