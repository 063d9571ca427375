/*
 * Converts the ledger's data objects to and from BERNode trees: amounts, references, signatures,
 * credentials, manifest items, records, blocks and transfer messages. Each Encode method is paired
 * with a Decode method that reads the same layout back. Encoding builds nested sequences
 * bottom-up, so EncodeBlock calls EncodeRecords, EncodeSignature and EncodeAttribute, which reach
 * down to the amount, reference and credential helpers. Decoding walks each node's children in
 * order, often with an enumerator, and uses Check to turn a missing or misplaced element into a
 * BlockSerializerException. Optional fields are written only when present and are recognised by
 * context-specific tags, while polymorphic values carry an integer, OID or tag that selects their
 * decoder.
 */
namespace MIBEVIA.Serialization;

using global::Serialization.BER;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// This class contains methods for converting various data types into BERNode trees.
/// <para>Use the types defined in MIBEVIA.Data as parameters to Encode<b>XXX</b> methods and
/// as return values of the corresponding Decode<b>XXX</b>.</para>
/// <para> Note that EncodeXXX methods may return NULL.</para>
/// </summary>
public static class VxDerSerializer
{
    /// <summary>
    /// OIDs are compared as dotted strings: decoders call ToString on the decoded ObjectIdentifier
    /// and match the result against these constants, so the exact text form must agree.
    /// </summary>
    private const string BailmentDeclarationOID = "1.3.6.1.4.1.64584.5083.1.4";
    private const string UnitRestrictionOID = "1.3.6.1.4.1.64584.5083.1.6";
    private const string TransferCoinOID = "1.3.6.1.4.1.64584.5083.1.5";

    /// <summary>
    /// Shared guard for decoders. A false condition raises BlockSerializerException with the given
    /// message, or with the generic E5083-12 text when none is passed, so a structural mismatch
    /// checked this way surfaces as that one exception type.
    /// </summary>
    private static void Check(bool condition, string? message = null)
    {
        if (!condition)
        {
            throw new BlockSerializerException(message ?? "E5083-12: block serializer (DER) check.");
        }
    }

    /// <returns>A fresh BERNode instance loaded with Amount data.</returns>
    public static BERNode EncodeSimpleAmount(Amount amount)
        => BERNode.CreateSequence(
            BERNode.CreateUTF8String(amount.Unit),
            BERNode.CreateSignedInteger(amount.Numerator),
            BERNode.CreateSignedInteger(amount.Denominator));

    /// <summary>
    /// Reads the three children strictly by position (unit, numerator, denominator), the inverse of
    /// EncodeSimpleAmount; no Check guards the child count or tags here, and any children after the
    /// third are ignored.
    /// </summary>
    public static Amount DecodeSimpleAmount(BERNode node)
        => new()
        {
            Unit = node.Nodes[0].GetUTF8String(),
            Numerator = node.Nodes[1].GetInt64(),
            Denominator = node.Nodes[2].GetInt64()
        };

    /// <summary>
    /// Each amount becomes its own three-element sequence inside one SET OF; an empty input still
    /// yields an empty set node rather than null.
    /// </summary>
    public static BERNode EncodeAmounts(IEnumerable<Amount> vouchers)
        => BERNode.CreateSetOf(vouchers.Select(EncodeSimpleAmount).ToArray());

    /// <summary>
    /// Select defers decoding, so a malformed amount only throws when the result is enumerated; the
    /// callers here call ToList at once, which makes the error surface inside their own decode
    /// step.
    /// </summary>
    public static IEnumerable<Amount> DecodeAmounts(BERNode node)
        => node.Nodes.Select(DecodeSimpleAmount);

    /// <summary>
    /// Writes a two-element sequence, sender secret first and minter token second; DecodeCoinToken
    /// relies on this order.
    /// </summary>
    public static BERNode EncodeCoinToken(CoinTransferToken parts)
    {
        BERNode result = BERNode.CreateSequence();
        result.Nodes.Add(BERNode.CreateOctetString(parts.SenderSecret));
        result.Nodes.Add(BERNode.CreateOctetString(parts.MinterToken));
        return result;
    }

    /// <summary>
    /// Requires at least two children and takes their raw Value bytes by position without checking
    /// tags; children beyond the second are ignored.
    /// </summary>
    public static CoinTransferToken DecodeCoinToken(BERNode node)
    {
        CoinTransferToken result = new();
        Check(2 <= node.Nodes.Count);
        result.SenderSecret = node.Nodes[0].Value;
        result.MinterToken = node.Nodes[1].Value;
        return result;
    }

    /// <summary>
    /// References go under [0] only when there is at least one, because EncodeReferences returns
    /// null for null or empty input; vouchers always go under [1], even when the collection is
    /// empty.
    /// </summary>
    public static BERNode EncodeCoinPayload(CoinPayload payload)
    {
        BERNode result = BERNode.CreateSequence();
        BERNode? xrefs = EncodeReferences(payload.References);
        if (xrefs != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(0, xrefs));
        }

        result.Nodes.Add(BERNode.CreateContextSpecific(1, EncodeAmounts(payload.Vouchers)));
        return result;
    }

    /// <summary>
    /// Children are matched by tag rather than position, so [0] and [1] may come in either order, a
    /// repeated tag overwrites the earlier value, and other tags are skipped. Each wrapper holds
    /// one inner set taken with First, which throws InvalidOperationException on an empty wrapper.
    /// An absent [0] leaves References at its default.
    /// </summary>
    public static CoinPayload DecodeCoinPayload(BERNode node)
    {
        CoinPayload payload = new();
        foreach (BERNode child in node.Nodes)
        {
            if(child.Tag == UniversalTags.CS0C)
            {
                payload.References = DecodeReferences(child.Nodes.First()).ToList();
            }
            else if(child.Tag == UniversalTags.CS1C)
            {
                payload.Vouchers = DecodeAmounts(child.Nodes.First()).ToList();
            }
        }
        return payload;
    }

    /// <summary>
    /// Fixed layout: kind as an integer, timestamp, credential, then an optional primitive [0]
    /// account selector and an optional octet-string VerifyData, in the order DecodeSignature reads
    /// them.
    /// </summary>
    public static BERNode EncodeSignature(Signature signature)
    {
        BERNode result = BERNode.CreateSequence(
            BERNode.CreateSignedInteger((int)signature.Kind),
            BERNode.CreateGeneralizedTime(signature.Timestamp),
            EncodeCredential(signature.SignerPublicKey));

        byte[]? selectorValue = signature.AccountSelector;
        if (selectorValue != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecificValue(0, selectorValue));
        }

        if (signature.VerifyData != null)
        {
            result.Nodes.Add(BERNode.CreateOctetString(signature.VerifyData));
        }

        return result;
    }

    /// <summary>
    /// Load blockSignature with decoded data.
    /// </summary>
    public static Signature DecodeSignature(BERNode container)
    {
        // Reads children in strict order with one enumerator, checking before each step that
        // another child exists. After the credential, a primitive [0] node becomes the account
        // selector and the enumerator advances. The node then current must be an octet string
        // holding VerifyData, and nothing may follow it. For example, kind, time, credential, [0],
        // octet string decodes fully, while kind, time, credential alone fails at the fourth
        // MoveNext check.
        Signature result = new();
        IEnumerator<BERNode> en = container.Nodes.GetEnumerator();

        Check(en.MoveNext());
        result.Kind = (SignatureKind)en.Current.GetInt32();
        Check(en.MoveNext());
        result.Timestamp = en.Current.GetGeneralizedTime();
        Check(en.MoveNext());
        result.SignerPublicKey = DecodeCredential(en.Current);
        Check(en.MoveNext());
        if (en.Current.Tag == UniversalTags.CS0P)
        {
            result.AccountSelector = en.Current.Value;
            Check(en.MoveNext());
        }

        // The current node here is either the element after the selector or, when there is no
        // selector, the fourth child.
        Check(en.Current.Tag == UniversalTags.OCTET_STRING);
        result.VerifyData = en.Current.Value;

        Check(!en.MoveNext());
        return result;
    }

    /// <summary>
    /// The credential is wrapped in a one-element sequence whose tag tells the kinds apart: [0] for
    /// a key identifier and [1] for certificate content. DecodeCredential reads back the same tag
    /// choice.
    /// </summary>
    private static BERNode EncodeCredential(CredentialData cdata)
    {
        BERNode result;
        switch (cdata)
        {
            case SubjectKeyIdentifierData keyIdentData:
                //  0: [0] SubjectKeyIdentifier
                result = BERNode.CreateSequence(
                            BERNode.CreateContextSpecificValue(0, keyIdentData.KeyIdentifier));
                break;
            case X509CredentialData x509Data:
                //     ... or [1] CMSCertificate
                result = BERNode.CreateSequence(
                            BERNode.CreateContextSpecificValue(1, x509Data.Content));
                break;
            // A null credential is rejected with ArgumentException instead of producing an empty
            // sequence, which DecodeCredential would refuse.
            case null:
                throw new ArgumentException("E5083-07: public-key element missing.");
            default:
                throw new NotSupportedException($"E5083-06: credential-data argument [{cdata}] was not supported.");
        }

        return result;
    }

    private static CredentialData DecodeCredential(BERNode container)
    {
        CredentialData? result = null;

        // Exactly one child is accepted. The Check at the top of each pass fails on a second
        // child, the final Check fails when there were none, and any tag other than primitive [0]
        // or [1] throws E5083-13.
        foreach (BERNode child in container.Nodes)
        {
            Check(result == null);
            if (child.Tag == UniversalTags.CS0P)
            {
                result = new SubjectKeyIdentifierData { KeyIdentifier = child.Value };
            }
            else if (child.Tag == UniversalTags.CS1P)
            {
                result = new X509CredentialData { Content = child.Value };
            }
            else
            {
                throw new BlockSerializerException($"E5083-13: unexpected {child.Tag}.");
            }
        }
        Check(result != null);
        return result!;
    }

    /// <returns>A fresh BERNode instance containing the provided BailmentDeclaration data.</returns>
    private static BERNode EncodeBailmentDeclaration(BailmentDeclaration bailment)
        => BERNode.CreateSequence(
            BERNode.CreateUTF8String(bailment.AccountNumber),
            BERNode.CreateUTF8String(bailment.AccountOwnerName),
            BERNode.CreateUTF8String(bailment.Institute));

    /// <summary>
    /// Reads account number, owner name and institute in the order EncodeBailmentDeclaration writes
    /// them; each step checks that the child exists, and extra trailing children are ignored.
    /// </summary>
    private static BailmentDeclaration DecodeBailmentDeclaration(BERNode current)
    {
        BailmentDeclaration result = new();
        IEnumerator<BERNode> en = current.Nodes.GetEnumerator();
        Check(en.MoveNext());
        result.AccountNumber = en.Current.GetUTF8String();
        Check(en.MoveNext());
        result.AccountOwnerName = en.Current.GetUTF8String();
        Check(en.MoveNext());
        result.Institute = en.Current.GetUTF8String();
        return result;
    }

    private static BERNode EncodeReferenceElement(ReferenceElement eref)
    {
        BERNode element= BERNode.CreateSequence();
        Check(eref.TypeID != null);
        // The pattern picks the encoding of the type ID. Dotted numeric forms become an OBJECT
        // IDENTIFIER when the first arc is 0 or 1 with a second arc of 0 to 39, or when the first
        // arc is 2 with any second arc; anything else is stored as IA5String. For example, 1.39.5
        // and 2.999 become OIDs, while 1.40 or abc fall to IA5String.
        if (Regex.IsMatch(
                    eref.TypeID, 
                    "^(?:[0-1]\\.(?:[0-9]|[1-3][0-9])|2\\.[0-9]+)(?:\\.[0-9]+)*$"))
        {
            element.Nodes.Add( BERNode.CreateObjectIdentifier(eref.TypeID));
        }
        else
        {
            element.Nodes.Add( BERNode.CreateIA5String(eref.TypeID));
        }

        // Text content wins over binary content: when both are set only the text is written, and
        // when neither is set the element holds just the type ID.
        string? strContent = eref.TextContent;
        if (strContent != null)
        {
            element.Nodes.Add(BERNode.CreateUTF8String(strContent));
        }
        else
        {
            byte[]? content = eref.BinaryContent;
            if (content != null)
            {
                element.Nodes.Add(BERNode.CreateOctetString(content));
            }
        }
        return element;
    }

    /// <summary>
    /// Mirrors the encoder. The first child gives TypeID, either from IA5String or from an OID
    /// turned back into dotted text. An optional second child is text or binary content chosen by
    /// its tag. A first child with any other tag leaves TypeID unset, and children after the second
    /// are ignored.
    /// </summary>
    private static ReferenceElement DecodeReferenceElement(BERNode node)
    {
        ReferenceElement eref = new();
        IEnumerator<BERNode> en = node.Nodes.GetEnumerator();
        Check(en.MoveNext());
        if (en.Current.Tag == UniversalTags.IA5String)
        {
            eref.TypeID = en.Current.GetUTF8String();
        }
        else
        {
            if (en.Current.Tag == UniversalTags.OBJECT_IDENTIFIER)
            {
                eref.TypeID = en.Current.GetObjectIdentifier().ToString();
            }
        }

        if (en.MoveNext())
        {
            if (en.Current.Tag == UniversalTags.UTF8String)
            {
                eref.TextContent = en.Current.GetUTF8String();
            }
            else if (en.Current.Tag == UniversalTags.OCTET_STRING)
            {
                eref.BinaryContent = en.Current.Value;
            }
            else
            {
                Check(false, $"E5089-08: unsupported tag {en.Current.Tag}.");
            }
        }
   
        return eref;
    }

    /// <summary>
    /// Returns null, not an empty set, when there is nothing to encode, so callers can leave out
    /// the optional [0] wrapper entirely.
    /// </summary>
    private static BERNode? EncodeReferences(IEnumerable<ReferenceElement>? erefs)
    {
        BERNode? result = null;
        if (erefs != null && erefs.Any())
        {
            result = BERNode.CreateSetOf(erefs.Select(EncodeReferenceElement).ToArray());
        }
        return result;
    }

    private static IEnumerable<ReferenceElement> DecodeReferences(BERNode node)
        => node.Nodes.Select(DecodeReferenceElement);

    /// <summary>
    /// Each item becomes a sequence of an OID naming its kind followed by its body, and
    /// DecodeManifestItem switches on the same OID constants. A unit restriction body is a plain
    /// sequence of UTF8 strings, one per supported unit.
    /// </summary>
    private static BERNode EncodeManifestItem(ManifestItem item)
    {
        BERNode element;
        switch (item)
        {
            case BailmentDeclaration bailment:
                element = BERNode.CreateSequence(
                        BERNode.CreateObjectIdentifier(BailmentDeclarationOID),
                        EncodeBailmentDeclaration(bailment));
                break;
            case UnitRestriction restriction:
                element = BERNode.CreateSequence(
                        BERNode.CreateObjectIdentifier(UnitRestrictionOID),
                        BERNode.CreateSequence(
                            restriction.SupportedUnits.Select(s => BERNode.CreateUTF8String(s))
                                .ToArray()));
                break;
            default:
                throw new NotSupportedException($"E5083-08: manifest item [{item}] was not supported.");
        }
        return element;
    }

    /// <summary>
    /// Needs an OID first and a body second, both checked. The OID's dotted text selects the body
    /// decoder, an unknown OID throws NotSupportedException, and children after the body are
    /// ignored.
    /// </summary>
    private static ManifestItem DecodeManifestItem(BERNode container)
    {
        ManifestItem item;
        IEnumerator<BERNode> en = container.Nodes.GetEnumerator();
        Check(en.MoveNext());
        Check(en.Current.Tag == UniversalTags.OBJECT_IDENTIFIER);
        ObjectIdentifier id = en.Current.GetObjectIdentifier();
        Check(en.MoveNext());

        switch (id.ToString())
        {
            case BailmentDeclarationOID:
                item = DecodeBailmentDeclaration(en.Current);
                break;
            case UnitRestrictionOID:
                item = DecodeUnitRestriction(en.Current);
                break;
            default:
                throw  new NotSupportedException($"E5083-15: unsupported {id}.");
        }

        return item;

    }

    /// <summary>
    /// Every child of the body sequence is read as a UTF8 string, so an empty sequence gives an
    /// empty SupportedUnits list.
    /// </summary>
    private static ManifestItem DecodeUnitRestriction(BERNode current)
    {
        return new UnitRestriction
        {
            SupportedUnits = current.Nodes.Select(n => n.GetUTF8String()).ToList()
        };
    }

    /// <summary>
    /// Shared by receive and transfer records: optional [0] references followed by the voucher set
    /// written directly, without the [1] wrapper that EncodeCoinPayload uses.
    /// </summary>
    private static BERNode EncodeFinancialRecord(FinancialRecord record)
    {
        BERNode result = BERNode.CreateSequence();
        BERNode? xrefs = EncodeReferences(record.References);
        if (xrefs != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(0, xrefs));
        }

        result.Nodes.Add(EncodeAmounts(record.Vouchers));
        return result;
    }
    /// <summary>
    /// The type parameter only decides which FinancialRecord subclass is created, so receive and
    /// transfer records share this decoder. After an optional [0], the current child is decoded as
    /// the voucher set without a tag check, and it must be the last child.
    /// </summary>
    private static R DecodeFinancialRecord<R>(BERNode container) where R : FinancialRecord, new()
    {
        R result = new();
        IEnumerator<BERNode> en = container.Nodes.GetEnumerator();

        Check(en.MoveNext());
        if (en.Current.Tag == UniversalTags.CS0C) //  REFERENCES
        {
            //  References is a wrapper for SetOf(ReferenceElement),
            //  and it has only one element in this application.
            result.References = DecodeReferences(en.Current.Nodes.First()).ToList();
            Check(en.MoveNext());
        }

        result.Vouchers = DecodeAmounts(en.Current).ToList();
        Check(!en.MoveNext());
        return result;
    }

    /// <summary>
    /// Writes the credential, then the account selector, then the items under [0] only when the
    /// list is not null. An empty list still writes an empty [0], which decodes to an empty list
    /// rather than null.
    /// </summary>
    private static BERNode EncodeManifestRecord(ManifestRecord manifest)
    {
        BERNode result = BERNode.CreateSequence();
        result.Nodes.Add(EncodeCredential(manifest.PublicKey));
        result.Nodes.Add(BERNode.CreateOctetString(manifest.AccountSelector));
        if (manifest.ManifestItems != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(0)
                .WithNodes(
                    manifest.ManifestItems.Select(EncodeManifestItem).ToArray()));
        }

        return result;
    }
    /// <summary>
    /// The credential and the octet-string selector are mandatory and checked in order. A third
    /// child must be [0] or E5083-14 is thrown, and any children after it are not examined.
    /// </summary>
    private static ManifestRecord DecodeManifestRecord(BERNode container)
    {
        ManifestRecord result = new();
        IEnumerator<BERNode> en = container.Nodes.GetEnumerator();

        Check(en.MoveNext());
        result.PublicKey = DecodeCredential(en.Current);
        Check(en.MoveNext());
        Check(en.Current.Tag == UniversalTags.OCTET_STRING);
        result.AccountSelector = en.Current.Value;
        if (en.MoveNext())
        {
            if (en.Current.Tag == UniversalTags.CS0C)
            {
                result.ManifestItems = en.Current.Nodes.Select(DecodeManifestItem).ToList();
            }
            else
            {
                throw new BlockSerializerException($"E5083-14: unsupported {en.Current.Tag}.");
            }
        }

        return result;
    }

    private static BERNode EncodeReceiveRecord(ReceiveRecord receive)
    {
        return EncodeFinancialRecord(receive);
    }
    private static ReceiveRecord DecodeReceiveRecord(BERNode container)
    {
        return DecodeFinancialRecord<ReceiveRecord>(container);
    }

    private static BERNode EncodeTransferRecord(TransferRecord transfer)
    {
        return EncodeFinancialRecord(transfer);
    }

    private static TransferRecord DecodeTransferRecord(BERNode container)
    {
        return DecodeFinancialRecord<TransferRecord>(container);
    }

    /// <summary>
    /// The leading integer names the record kind (1 manifest, 2 receive, 3 transfer) and is the
    /// only thing DecodeRecord uses to pick a decoder, because receive and transfer bodies
    /// otherwise have the same layout.
    /// </summary>
    public static BERNode EncodeRecord(Record record)
    {
        BERNode result = BERNode.CreateSequence();

        switch (record)
        {
            case ManifestRecord manifest:
                result.Nodes.Add(BERNode.CreateSignedInteger(1));
                result.Nodes.Add(EncodeManifestRecord(manifest));
                break;
            case ReceiveRecord receive:
                result.Nodes.Add(BERNode.CreateSignedInteger(2));
                result.Nodes.Add(EncodeReceiveRecord(receive));
                break;
            case TransferRecord transfer:
                result.Nodes.Add(BERNode.CreateSignedInteger(3));
                result.Nodes.Add(EncodeTransferRecord(transfer));
                break;
            default:
                throw new NotSupportedException();
        }
        return result;
    }

    public static Record DecodeRecord(BERNode container)
    {
        Record result;
        IEnumerator<BERNode> en = container.Nodes.GetEnumerator();
        Check(en.MoveNext());
        if (en.Current.Tag == UniversalTags.INTEGER)
        {
            // An unknown integer yields a decoder that fails Check when it is called, so an
            // unknown kind and a missing body both end in BlockSerializerException.
            Func<BERNode, Record> dispatcher = en.Current.GetInt32() switch
            {
                1 => DecodeManifestRecord,
                2 => DecodeReceiveRecord,
                3 => DecodeTransferRecord,
                _ => _ => { Check(false); return null!; }
            };
            Check(en.MoveNext());
            result = dispatcher(en.Current);
        }
        else
        {
            throw new BlockSerializerException("E5083-12: format not supported.");
        }
        return result;
    }

    /// <summary>
    /// Records are written as a plain SEQUENCE, which is the tag DecodeBlock uses to recognise the
    /// records element.
    /// </summary>
    private static BERNode EncodeRecords(List<Record> records)
        => BERNode.CreateSequence(records.Select(EncodeRecord).ToArray());

    /// <summary>
    /// ToList forces every record to decode immediately, so one malformed record makes the whole
    /// call throw.
    /// </summary>
    private static List<Record> DecodeRecords(BERNode current)
        => current.Nodes.Select(DecodeRecord).ToList();
    
    private static BERNode EncodeTransferCoin(TransferCoin coin)
    {
        return BERNode.CreateSequence(BERNode.CreateOctetString(coin.Coin));
    }

    /// <summary>
    /// Takes the first child's raw bytes as the coin; no count or tag check is made.
    /// </summary>
    private static TransferCoin DecodeTransferCoin(BERNode container)
    {
        return new TransferCoin
        {
            Coin = container.Nodes[0].Value,
        };
    }

    /// <summary>
    /// Only TransferCoin attributes are supported: each becomes a sequence of TransferCoinOID
    /// followed by the coin's own sequence, and any other type throws NotSupportedException.
    /// </summary>
    private static BERNode EncodeAttribute(object attribute)
    {
        BERNode container = BERNode.CreateSequence();
        if (attribute is TransferCoin coinAttr)
        {
            container
                .WithNode(BERNode.CreateObjectIdentifier(TransferCoinOID))
                .WithNode(EncodeTransferCoin(coinAttr));
        }
        else
        {
            throw new NotSupportedException();
        }
        return container;
    }

    /// <summary>
    /// Requires an OID and then a body. The OID must match TransferCoinOID, and the final Check
    /// rejects any trailing child.
    /// </summary>
    private static object DecodeAttribute(BERNode node)
    {
        object attribute;
        IEnumerator<BERNode> en = node.Nodes.GetEnumerator();
        Check(en.MoveNext());
        Check(en.Current.Tag == UniversalTags.OBJECT_IDENTIFIER);
        if (en.Current.GetObjectIdentifier().ToString() == TransferCoinOID)
        {
            Check(en.MoveNext());
            attribute = DecodeTransferCoin(en.Current);
        }
        else
        {
            throw new NotSupportedException();
        }
        Check(!en.MoveNext());
        return attribute;
    }

    /// <summary>
    /// Element order is sequence number, optional previous-block octet string, records, [0]
    /// signatures, then [1] attributes. DecodeBlock's stage logic depends on this order, since it
    /// only recognises the previous value before the records sequence.
    /// </summary>
    public static BERNode EncodeBlock(Block block)
    {
        BERNode result = BERNode.CreateSequence();
        result.Nodes.Add(BERNode.CreateSignedInteger(block.Sequence));
        if(block.Previous != null)
            result.Nodes.Add(BERNode.CreateOctetString(block.Previous));
        if(block.Records != null)
            result.Nodes.Add(EncodeRecords(block.Records));
        if (block.Signatures != null)
        {
            result.Nodes.Add(
                BERNode.CreateContextSpecific(0)
                    .WithNodes(block.Signatures.Select(EncodeSignature).ToArray()));
        }
        if (block.Attributes != null)
        {
            result.Nodes.Add(
                BERNode.CreateContextSpecific(1)
                    .WithNodes(block.Attributes.Select(EncodeAttribute).ToArray()));
        }
        return result;
    }

    public static Block DecodeBlock(BERNode argument)
    {
        // level tracks the decoding stage: 1 expects the sequence number, 2 accepts the
        // previous-block octet string and then the records sequence, and 3 accepts signatures and
        // attributes. Signatures and attributes are therefore only accepted after a records
        // sequence; before that they throw E5083-11.
        int level = 1;
        Block result = new();
        IEnumerator<BERNode> en = argument.Nodes.GetEnumerator();
        while (en.MoveNext())
        {
            switch (level)
            {
                case 1:
                    //  Root Sequence - the first element is SequenceNumber
                    result.Sequence = en.Current.GetInt64();
                    level = 2;
                    break;
                case 2:
                    // Only one octet string is allowed at this stage; a second one throws
                    // E5083-10.
                    if (en.Current.Tag == UniversalTags.OCTET_STRING)
                    {
                        if (result.Previous == null)
                        {
                            result.Previous = en.Current.Value;
                        }
                        else
                        {
                            throw new BlockSerializerException("E5083-10: unexpected element.");
                        }
                    }
                    else if(en.Current.Tag == UniversalTags.SEQUENCE)
                    {
                        result.Records = DecodeRecords(en.Current);
                        level = 3;
                    }
                    else
                    {
                        throw new BlockSerializerException($"E5083-11: unexpected {en.Current.Tag}.");
                    }
                    break;
                case 3:
                    // Each context-specific group may appear once, in either order, guarded by the
                    // null Checks; children with other tags at this stage are passed over without
                    // error.
                    if (en.Current.Tag == UniversalTags.CS0C)
                    {
                        Check(result.Signatures == null);
                        result.Signatures = en.Current.Nodes
                            .Select(DecodeSignature).ToList();
                    }
                    else if (en.Current.Tag == UniversalTags.CS1C)
                    {
                        Check(result.Attributes == null);
                        result.Attributes = en.Current.Nodes
                            .Select(DecodeAttribute).ToList();
                    }
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the coin first, then [0] references when any exist, then [1] vouchers and [2] block
    /// identifier when present. The block identifier is wrapped as an octet string inside [2],
    /// matching the First().Value read in DecodeTransfer.
    /// </summary>
    public static BERNode EncodeTransfer(TransferMessage message)
    {
        BERNode result = BERNode.CreateSequence();
        result.Nodes.Add(BERNode.CreateOctetString(message.Coin));
        BERNode? xrefs = EncodeReferences(message.References);
        if (xrefs != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(0, xrefs));
        }
        BERNode? vouchs = EncodeAmounts(message.Vouchers);
        if (vouchs != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(1, vouchs));
        }
        byte[]? blockId = message.BlockIdentifier;
        if (blockId != null)
        {
            result.Nodes.Add(BERNode.CreateContextSpecific(2, BERNode.CreateOctetString(blockId)));
        }
        return result;
    }
    /// <summary>
    /// The first child is taken as the coin from its raw value without a tag check. The remaining
    /// children are matched by tag in any order, a repeated tag overwrites the earlier value, and
    /// an unknown tag throws NotSupportedException rather than BlockSerializerException.
    /// </summary>
    public static TransferMessage DecodeTransfer(BERNode node)
    {
        TransferMessage result = new();
        IEnumerator<BERNode> en = node.Nodes.GetEnumerator();
        Check(en.MoveNext());
        result.Coin = en.Current.Value;
        while (en.MoveNext())
        {
            if (en.Current.Tag == UniversalTags.CS0C)  //  REFERENCES
            {
                result.References = DecodeReferences(en.Current.Nodes.First()).ToList();
            }
            else if (en.Current.Tag == UniversalTags.CS1C) //  VOUCHERS
            {
                result.Vouchers = DecodeAmounts(en.Current.Nodes.First()).ToList();
            }
            else if (en.Current.Tag == UniversalTags.CS2C) //  BLOCK ID
            {
                result.BlockIdentifier = en.Current.Nodes.First().Value;
            }
            else
            {
                throw new NotSupportedException($"E5089-23: unexpected tag [{en.Current.Tag}].");
            }
        }
        return result;
    }
}
