/*
 * Converts transfer data to and from a text envelope that holds a base64 BER sequence between a
 * "-- BEGIN COIN" line and a "-- END COIN" line. EncodeTransferMessage builds the sequence from a
 * one-byte random salt, the scheme, unit, amount text and coin as UTF-8 strings, and an optional
 * context-specific [1] element that holds the reference text. DecodeTransferMessage accepts either
 * the envelope or raw BER bytes and reads the fields back in the same order. Any decoding failure
 * is logged and then rethrown. TryDecodeReceive decodes the transfer, checks its scheme and then
 * fills a receive result.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test;
using Applications.Chat.Services.Wallet.Test.Data;
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Applications.Chat.Services.Wallet.Converters
{
    internal static class TS4590Converter
	{
		public static String EncodeTransferMessage(TS4590TransferData argument)
		{
			// The salt byte makes the encoding of identical data vary; the decoder reads it only
			// to step past it.
			var salt = new byte[1];

			new Random().NextBytes(salt);

            var list = new List<BERNode>();

            list.Add(BERNode.CreateOctetString(salt));
            list.Add(BERNode.CreateUTF8String(argument.Scheme));
            list.Add(BERNode.CreateUTF8String(argument.Unit));
            list.Add(BERNode.CreateUTF8String(argument.AmountText));
            list.Add(BERNode.CreateUTF8String(argument.Coin));

            // The reference is the only optional field, tagged context-specific 1 so the decoder
            // can tell it apart from the five fixed elements; a null reference leaves the sequence
            // with five nodes.
            if (argument.ReferenceText != null) list.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(argument.ReferenceText)));

            var node = BERNode.CreateSequence(list.ToArray());

			// InsertLineBreaks wraps the base64 text every 76 characters; DecodeBase64 joins those
			// lines again and skips the dashed marker lines.
			return String.Concat(
				"-- BEGIN COIN", "\n", Convert.ToBase64String(node.GetOuterBytes(), Base64FormattingOptions.InsertLineBreaks), "\n", "-- END COIN");
		}

		private static byte[] DecodeBase64(byte[] content)
		{
			// All lines that do not begin with dash or are empty strings (newline, EOL etc.) are considered as base64-encoded characters
			//	and are appended to a buffer that is decoded as base64 (default encoding)

			var buffer = new StringBuilder();

			using (var reader = new StringReader(Encoding.UTF8.GetString(content)))
			{
				String line;

				while ((line = reader.ReadLine()) != null)
				{
					// The BEGIN and END markers are the lines that start with a dash; blank lines
					// are skipped and the surrounding whitespace of each kept line is trimmed.
					if (!line.StartsWith("-") && !String.IsNullOrWhiteSpace(line)) buffer.Append(line.Trim());
				}
			}

			return Convert.FromBase64String(buffer.ToString());
		}

        public static TS4590TransferData DecodeTransferMessage(byte[] transfer)
        {
			BERNode node;
			TS4590TransferData result;

			try
			{
				// 45 is the ASCII code of '-', so input whose first byte is a dash is treated as
				// the text envelope; any other first byte is parsed as raw BER.
				if (0 != transfer.Length && 45 == transfer[0]) transfer = DecodeBase64(transfer);

				node = BERNode.Parse(transfer);

				result = new TS4590TransferData();

				int n = 0;

				// Positions must match the order EncodeTransferMessage writes: 0 salt, 1 scheme, 2
				// unit, 3 amount text, 4 coin.
				var salt = node.Nodes[n++].Value;

                result.Scheme = node.Nodes[n++].GetUTF8String();
                result.Unit = node.Nodes[n++].GetUTF8String();
                result.AmountText = node.Nodes[n++].GetUTF8String();
                result.Coin = node.Nodes[n++].GetUTF8String();

                // Every element after the fifth is an extension; only tag number 1 is known and
                // any other number throws, while a repeated tag 1 overwrites the earlier
                // reference.
                while (n < node.Nodes.Count)
                {
                    var extension = node.Nodes[n++];

                    if (extension.Tag.Number == 1)
                    {
                        result.ReferenceText = extension.Nodes[0].GetUTF8String();
                    }
                    else
						throw new NotSupportedException("E4596-03: transfer extension element " + extension.Tag.Number + " was not supported.");
                }
            }
			catch (Exception e)
			{
				// transfer has already been replaced by the decoded bytes if the envelope decoded,
				// so the hex dump shows BER rather than base64 in that case; throw keeps the
				// original exception and stack.
				Log.CreateError().WithHeader("E4604-18: transfer message decoding error: " + e.Message).WithData(HexDump.Convert(transfer, 16)).WithExceptionData(e).Submit();
				throw;
			}

            return result;
        }

		/// <summary>
		/// Failures are thrown, not returned: both decoding errors and a scheme mismatch throw, and
		/// TestScheme.TryDecodeReceive turns them into Error on a fresh result.
		/// </summary>
		public static ReceiveDecodeResult TryDecodeReceive(Scheme scheme, byte[] transfer)
        {
            var result = new ReceiveDecodeResult();
			var data = DecodeTransferMessage(transfer);

            // Only a transfer encoded for this scheme can be received under it.
            if (data.Scheme != scheme.SchemeURI) throw new NotSupportedException("E5378-01: transfer scheme " + data.Scheme.Quote() + " is not scheme " + scheme.SchemeURI.Quote() + ".");

            result.CanReceive = true;
			result.SchemeURI = scheme.SchemeURI;
            result.TransactionAmount = new VoucherAmount();
			result.TransactionAmount.AmountText = data.AmountText;
			// A null decoded unit falls back to the scheme's DefaultUnit.
			result.TransactionAmount.Unit = data.Unit ?? scheme.DefaultUnit;
            result.ReferenceText = data.ReferenceText;

            return result;
        }
    }
}
