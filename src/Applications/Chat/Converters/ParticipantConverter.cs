/*
 * Turns manifest participants and message sender and recipient strings into role-grouped contact
 * references, and answers permission and role checks against a manifest.
 */
using System;
using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Applications.Chat.Data;

#nullable enable

namespace Applications.Chat.Converters {
  
  internal static class ParticipantConverter {
    
    /// <summary>
    /// A null manifest or null Participants gives null. Groups are sorted ascending by
    /// GetRoleOrderingKey, so unlisted roles come first, followed by Reader, Recipient, Contributor
    /// and Owner; RoleRID becomes, for example, {CHAT.R.SharingRole.Owner}.
    /// </summary>
    public static IEnumerable<ContactReferenceCollection>? GetParticipantContacts(this IPublicationManifest? manifest) {
      var participants = manifest?.Participants;
      return participants?.GroupBy(p => p.Role).OrderBy(p => GetRoleOrderingKey(p.Key))
        .Select(e => new ContactReferenceCollection {
          Role = $"{e.Key}", RoleRID = $"{{CHAT.R.SharingRole.{e.Key}}}",
          Members = e.Select(m => new ContactReference(m.UserName)).ToList()
        });
    }
    
    /// <summary>
    /// The sender group comes first when Sender is set, then the recipients; the list is empty if
    /// neither is present.
    /// </summary>
    public static List<ContactReferenceCollection> GetParticipantContacts(this MessageHeader argument) {
      var result = new List<ContactReferenceCollection>();
      if (argument.Sender != null) {
        var sender = new ContactReferenceCollection();
        sender.Role = "Sender";
        sender.Members = new List<ContactReference> { new(argument.Sender) };
        result.Add(sender);
      }
      var recipientList = GetParticipantsFromSeparatedList(argument.RecipientSList);
      if (recipientList != null) {
        result.Add(recipientList);
      }
      return result;
    }

    public static ContactReferenceCollection? GetParticipantsFromSeparatedList(string? argument) {
      ContactReferenceCollection? result = null;
      if (argument is not null) {
        // Empty segments are dropped, but names are not trimmed: "a;;b;" gives members a and b.
        var recipientList = argument.Split(';').Where(r => 0 < r.Length);
        if (recipientList is not null && recipientList.Any()) {
          result = new ContactReferenceCollection();
          result.Role = "Recipient";
          result.Members = recipientList.Select(r => new ContactReference(r)).ToList();
        }
      }
      return result;
    }

    public static bool IsUserPermissionGranted(this IPublicationManifest manifest, string username, PublicationPermission permission) {
      var result = false;
      // The author is granted every permission; anyone else needs an access-control entry matching
      // both UPN and permission, and a manifest with no access control gives false.
      if (manifest.Author == username) { result = true; }
      else {
        if (manifest.AccessControl != null) {
          result = manifest.AccessControl.Entries.Any(e => e.UPN == username && e.Permission == permission);
        }
      }
      return result;
    }

    public static bool IsUserInRole(this IPublicationManifest manifest, string username, SharingRole role) {
      // Compares the underlying enum values, so a participant qualifies when their role is at or
      // above the requested one.
      return manifest.Participants.Any(p => p.UserName == username && role <= p.Role);
    }

    /// <summary>
    /// Only the relative order of these keys matters to the sort above.
    /// </summary>
    private static int GetRoleOrderingKey(SharingRole role) {
      switch (role) {
      case SharingRole.Owner: return 100;
      case SharingRole.Contributor: return 91;
      case SharingRole.Recipient: return 90;
      case SharingRole.Reader: return 50;
      default: return 0;
      }
    }

  }
}
