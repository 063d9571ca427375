using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Common;
using Serialization.BER;
using MIBEVIA.Data.Coins;
using System.IO;
using MIBEVIA.Messages;
using MIBEVIA.Serialization;

namespace MIBEVIA.Converters
{
	/// <summary>
	/// Turns a transfer given as DER, PEM-style text, an http link or a vx: link into a
	/// TransferMessage.
	/// </summary>
	public static class TransferDecoder
	{
		private static bool ShowVerbose { get { return false; } }

		/// <summary>
		/// Push request will attempt to parse the supplied bytes to determine the relevant protocol-level object to process,
		/// the format could be:
		/// sequence (der request)
		/// coin token object (byte oriented)
		/// </summary>
		/// <param name="argument">DER encoded request for process.</param>
		public static TransferMessage TryDecodeTransferMessage(byte[] argument)
		{
			BERNode node;
			TransferMessage request = null;
			if (null == argument) { throw new ArgumentNullException("argument"); }
			// Shorter input is rejected before the format byte is even looked at.
			if (argument.Length < 5) { throw new ArgumentException("E5090-01: argument too short."); }
			// The first byte picks the format: 0x30 is a DER SEQUENCE, '-' starts a PEM header,
			// 'h' an http(s) link and 'v' a vx: link.
			var marker = argument[0];
			switch (marker)
			{
				case 0x30: // sequence 
						   // original binary representation, do nothing.
					break;

				case 0x2D: // '-'.
						   // pem encoded.
					argument = DecodeBase64(argument);
					break;

				case (byte)'h':
					argument = DecodeBrowserURI(argument);
					break;

				case (byte)'v':
					argument = DecodeApplicationURI(argument);
					break;

				default:
					throw new ArgumentException("E5090-02: unable to determine format.");
			}
			try
			{
				node = BERNode.Parse(argument);
			}
			catch (Exception e)
			{
				throw new ApplicationException("E5090-04: DER format processing error.", e);
			}
			// try the various remoting request objects...
			for (int i = 1; i < 3 && null == request; i++)
			{
				try
				{
					switch (i)
					{
						case 1:
							request = VxDerSerializer.DecodeTransfer(node);
							break;

						case 2:
							var coin = VxDerSerializer.DecodeCoinToken(node);
							if (null != coin)
							{ // byte oriented coin token, use the entire argument as
								request = new TransferMessage();
								// The whole decoded argument becomes the coin bytes, not a part of
								// the parsed node.
								request.Coin = argument;
							}
							break;

						default:
							break;
					}
				}
				catch (Exception e)
				{
					if (ShowVerbose) { Log.Create(LogSeverity.warning).WithHeader("W5090-03: decoding step " + i + " failed:").WithExceptionData(e).Submit(); }
				}
			}
			if (null == request)
			{
				throw new ArgumentException("E5090-05: transfer decoding unsuccessful.");
			}
			return request;
		}

		/// <summary>
		/// Decodes a standard URI for transfer.
		/// </summary>
		public static byte[] DecodeBrowserURI(byte[] argument)
		{
			string transfer = null;
			NameValueCollection query;
			Uri uri;
			if (false == Uri.TryCreate(System.Text.Encoding.ASCII.GetString(argument), UriKind.Absolute, out uri))
			{
				throw new ArgumentException("E5093-06: invalid URI.");
			}
			else
			{
				query = uri.Query.DecodeQueryString();
			}
			string text;
			// coin takes precedence when both coin and transfer parameters are present.
			if (null != (text = query["coin"]))
			{
				transfer = text;
			}
			else if (null != (text = query["transfer"]))
			{
				transfer = text;
			}
			if (null == transfer)
			{
				throw new ArgumentException("E5093-07: URI parameter missing, expected coin or transfer.");
			}
			else
			{
				return transfer.Base64Decode();
			}
		}

		public static string EncodeBrowserURI(string schemeuri, string kind, byte[] content)
		{
			return schemeuri + "?" + kind + "=" + content.Base64Encode();
		}

		/// <summary>
		/// Decodes application remoting as input content as URI.
		/// </summary>
		public static byte[] DecodeApplicationURI(byte[] argument)
		{
			// Splits into at most three parts, so a vx:kind:data link keeps any later colons
			// inside the data, and vx:data also works because the last part is used.
			var pair = System.Text.Encoding.ASCII.GetString(argument).Split(':', 3);
			if (pair.Length < 2)
			{
				throw new ArgumentException("E5093-04: invalid application URI.");
			}
			if ("vx" != pair[0])
			{
				throw new ArgumentException("E5093-05: unsupported scheme " + pair[0].Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
			}
			return pair.Last().Base64Decode();
		}

		/// <summary>
		/// Encodes an application remoting URI for a transfer.
		/// </summary>
		public static string EncodeApplicationURI(string kind, byte[] content)
		{
			// The result has the form vx:kind:base64, as DecodeApplicationURI reads it back.
			return new string[] { "vx", kind, content.Base64Encode() }.OfType<string>().ToSeparatorList(":");
		}

		private static byte[] DecodeBase64(byte[] content)
		{
			string line;
			var b64 = new StringBuilder();
			using (var reader = new StringReader(System.Text.Encoding.UTF8.GetString(content)))
			{
				while (null != (line = reader.ReadLine()))
				{
					// Drops the BEGIN and END marker lines and blank lines, then joins the rest to
					// rebuild the Base64 body.
					if (false == line.StartsWith("-") && false == string.IsNullOrWhiteSpace(line))
					{
						b64.Append(line.Trim());
					}
				}
			}
			return Convert.FromBase64String(b64.ToString());
		}
	}
}
