/*
 * Converts wallet elements to and from standalone XML elements in the account namespace. Serialize
 * picks the element name and attributes from the runtime type of its argument. Deserialize
 * dispatches on the element's local name back to ReadCoinStatus or DeserializeCoinSentTo. The
 * element names "CoinStatus" and "WalletTransferReport" and the attribute names must therefore
 * stay in step across both directions. Unsupported types or element names raise
 * NotSupportedException.
 */
using System;
using Common;
using Common.Xml;

namespace Applications.Chat.Services.Wallet;

/// <summary>
/// Reads and writes wallet elements (coin status and transfer reports) as XML.
/// </summary>
internal static class WalletXmlSerializer
{
    public static Data.Wallet.WalletCoinStatus ReadCoinStatus(System.Xml.XmlElement root)
    {
        var status = new Data.Wallet.WalletCoinStatus();
        status.Coin = root.GetAttribute("Coin");
        // GetAttribute returns an empty string for a missing attribute, so absent and blank coins
        // both fail here, and this check runs before the disposition is looked at.
        if (string.IsNullOrWhiteSpace(status.Coin))
            throw new ArgumentException("E4603-03: coin argument was missing.");
        // Disposition must match a TransferDisposition name as written by ToString in Serialize,
        // and this TryParse overload is case-sensitive, so a name differing only in case is
        // rejected.
        if (!Enum.TryParse<Data.Wallet.TransferDisposition>(root.GetAttribute("Disposition"), out status.Disposition))
            throw new ArgumentException("E4603-02: disposition argument was not accepted.");
        status.Timestamp = root.ReadAttributeDateTime("Timestamp");
        return status;
    }

    private static System.Xml.XmlElement CreateWalletElement(string name)
    {
        // Each call creates a fresh XmlDocument that owns the returned element, so a caller must
        // import the element before appending it to a different document.
        var document = new System.Xml.XmlDocument();
        return document.CreateElement(name, AccountXmlDocument.AdfNamespaceURI);
    }

    public static System.Xml.XmlElement Serialize(Data.Wallet.Abstract.WalletElement argument)
    {
        System.Xml.XmlElement root;
        switch (argument)
        {
            case Data.Wallet.WalletCoinStatus value:
                root = CreateWalletElement("CoinStatus");
                root.SetAttribute("Coin", value.Coin);
                root.SetAttribute("Disposition", value.Disposition.ToString());
                // The "O" round-trip format keeps full fractional seconds and the offset or kind,
                // so ReadCoinStatus can recover the same instant.
                root.SetAttribute("Timestamp", value.Timestamp.ToString("O"));
                break;
            case Data.Wallet.WalletTransferReport value:
                root = CreateWalletElement("WalletTransferReport");
                root.WriteAttributeString("PublicationIdentifier", value.PublicationIdentifier, true);
                root.WriteAttributeString("DestinationAccountURI", value.DestinationAccountURI, true);
                root.WriteAttributeDateTime("Timestamp", value.Timestamp);
                root.WriteAttributeString("Recipient", value.Recipient, true);
                root.WriteAttributeString("Coin", value.Coin, true);
                root.WriteAttributeString("Kind", value.Kind, true);
                break;
            default:
                // Any other WalletElement subtype ends here, and so does a null argument, because
                // null matches no type pattern.
                throw new NotSupportedException($"E4603-20: wallet argument [{argument}] was not serializable.");
        }
        return root;
    }

    public static Data.Wallet.WalletTransferReport DeserializeCoinSentTo(System.Xml.XmlElement root)
    {
        return new Data.Wallet.WalletTransferReport
        {
            Coin = root.ReadAttributeString(nameof(Data.Wallet.WalletTransferReport.Coin), false),
            Kind = root.ReadAttributeString(nameof(Data.Wallet.WalletTransferReport.Kind)),
            PublicationIdentifier = root.ReadAttributeString(nameof(Data.Wallet.WalletTransferReport.PublicationIdentifier)),
            DestinationAccountURI = root.ReadAttributeString(nameof(Data.Wallet.WalletTransferReport.DestinationAccountURI)),
            Recipient = root.ReadAttributeString(nameof(Data.Wallet.WalletTransferReport.Recipient)),
            Timestamp = root.ReadAttributeDateTime(nameof(Data.Wallet.WalletTransferReport.Timestamp))
        };
    }

    public static Data.Wallet.Abstract.WalletElement Deserialize(System.Xml.XmlElement root)
    {
        Data.Wallet.Abstract.WalletElement wallet;
        // Only the local name is compared, so an element with a matching name in another namespace
        // is still accepted.
        switch (root.LocalName)
        {
            case "CoinStatus":
                wallet = ReadCoinStatus(root);
                break;
            case "WalletTransferReport":
                wallet = DeserializeCoinSentTo(root);
                break;
            default:
                throw new NotSupportedException($"E4604-09: wallet element {root.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
        }
        return wallet;
    }
}
