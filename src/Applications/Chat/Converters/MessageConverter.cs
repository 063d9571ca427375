/*
 * Builds the UI header for a sent or received message. Fields are copied from the message result,
 * and the content key is rendered in three encodings. Recipients, menu actions and indicator
 * resource IDs are derived from the disposition and the intent.
 */
using DORLERIA.Publications.Data;
using Applications.Chat.Data;
using Common;

namespace Applications.Chat.Converters {
  public static class MessageConverter {
    public static MessageHeader ConvertMessage(MessageResult argument) {
      var result = new MessageHeader();
      result.DisplayName = argument.DisplayName;
      result.Sender = argument.SignerUserName;
      result.RecipientSList = argument.Recipient;
      // The "O" format is the round-trip ISO 8601 form.
      result.PublicationTime = argument.PublicationTime.ToString("O");
      result.PublicationIdentifier  = argument.PublicationIdentifier;
      result.MessageIntent = argument.MessageIntent;
      result.CollectionURI = argument.CollectionURI;
      result.CollectionTemplate = argument.CollectionTemplate;
      // A path under "~/" built from the same Base32 key that is stored in PublicationContentKey.
      result.WorkspaceURI = "~/" + argument.ContentKey.ToBase32();
      result.MessageDisposition = $"{argument.Disposition}";
      result.ContentKey20 = argument.ContentKey.To20String();
      result.PublicationContentKey = argument.ContentKey.ToBase32();
      result.PublicationIdentifier = argument.PublicationIdentifier;
      result.ConversationRoot = argument.ConversationRoot;
      result.InResponseTo = argument.InResponseTo;
      result.IconRID = "{CHAT.R.Message.Icon}";

      // Parses the semicolon-separated recipient string; the result is null when no names are
      // present.
      result.Recipients = ParticipantConverter.GetParticipantsFromSeparatedList(result.RecipientSList);

      // Intent strings are matched exactly, case included.
      var flags = new ChatItemMenuFlags {
        ismessage = true,
        ismessagereceived = argument.Disposition == MessageDisposition.Received,
        ismessagesent = argument.Disposition == MessageDisposition.Sent,
        
        ischild = true,
        issharinginvitation = "SharingInvitation" == result.MessageIntent,
        iscointransfer = "CoinTransfer" == result.MessageIntent,
      };
      result.Actions = ChatMenuFactory.GetActions(flags).ToList();
      // ToList runs the lazy iterator now, after MessageIntent is set, since the iterator reads
      // it.
      result.Indicators = GetIndicators(result, argument.Disposition).ToList();
      
      return result;
    }

    /// <summary>
    /// Yields at most two IDs, the disposition first and then the intent; Received with
    /// CoinTransfer gives the Received and CoinTransfer indicators, while other dispositions or
    /// intents add nothing.
    /// </summary>
    private static IEnumerable<string> GetIndicators(MessageHeader result, MessageDisposition disposition) {
      switch (disposition) {
      case MessageDisposition.Sent: 
        yield return "{CHAT.R.Message.Indicator.Sent}"; break;
      case MessageDisposition.Received: 
        yield return "{CHAT.R.Message.Indicator.Received}"; break;
      }
      switch (result.MessageIntent) {
      case "SharingInvitation":
        yield return "{CHAT.R.Message.Indicator.SharingInvitation}"; break;
      case "CoinTransfer":
        yield return "{CHAT.R.Message.Indicator.CoinTransfer}"; break;
      }

    }

  }
}
