/*
 * Serializes log messages to and from a tagged binary format and an XML format, keeps received
 * messages newest-first without duplicates, prints messages to the diagnostic trace, and wraps
 * streams to record the bytes that pass through them. In the binary format, a message is a
 * MessageContainer tag byte followed by tagged fields and content blocks, and an EndOfRecord byte
 * closes the message and each block. The XML reader walks a trace-chunk element that holds
 * trace-message elements, calling itself once for each child. A TraceStream collects bytes between
 * commits. Flush, Close and Dispose each hand the collected bytes to Captures and to the
 * OnCaptureAdded event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Microsoft.CSharp.RuntimeBinder;

namespace Common.Logging
{
	/// <summary>
	/// Each field is one tag byte followed by its payload. Strings use BinaryWriter's
	/// length-prefixed UTF-8 form, integers use IntegerEncoding, times use eight raw tick bytes,
	/// and binary data uses an encoded length followed by the bytes.
	/// </summary>
	public class LogMessageBinarySerializer
	{
		/// <summary>
		/// The numeric values are written as single bytes in the stream, so renumbering any of them
		/// makes existing data decode as different fields.
		/// </summary>
		[PersistedEnumValues]
		public enum LogElementTag
		{
			/// <summary>
			/// Closes a message or a content block; when read between messages, it also ends the
			/// whole sequence.
			/// </summary>
			EndOfRecord = 0,
			MessageContainer = 1,
			MessageHeader = 2,
			MessageID = 3,
			EventCode = 4,
			Source = 5,
			Origin = 6,
			EventTime = 7,
			Severity = 8,
			Application = 9,
			MachineName = 10,
			ProcessIdentifier = 11,
			Sequence = 12,
			ContentHeader = 13,
			ContentContainer = 14,
			ContentType = 15,
			ContentText = 16,
			ContentBinary = 17
		}

		public LogMessageBinarySerializer()
		{
		}

		/// <summary>
		/// Logs only when condition is true; the header pads this object's ToString text
		/// left-aligned to 30 characters before the message.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data)
					.Submit();
			}
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data)
					.Submit();
			}
		}

		public void SerializeToStream(Stream stream, IEnumerable<ILogMessage> messages)
		{
			// leaveOpen keeps the caller's stream usable after the writer is disposed, and
			// disposing the writer flushes it.
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
			{
				// Nothing is written after the last message; the reader stops at end of stream or
				// at a top-level EndOfRecord byte.
				SerializeToWriter(writer, messages);
			}
		}

		public void SerializeToWriter(BinaryWriter writer, IEnumerable<ILogMessage> messages)
		{
			foreach (ILogMessage message in messages)
			{
				SerializeToWriter(writer, message);
			}
		}

		public IEnumerable<ILogMessage> DeserializeFromStream(Stream stream)
		{
			using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
			{
				// DeserializeFromReader is a lazy iterator, so ToList reads everything before the
				// reader is disposed at the end of the using block.
				return DeserializeFromReader(reader).ToList();
			}
		}

		/// <summary>
		/// The loop ends in three ways: a seekable stream reaches its end, an EndOfRecord tag is
		/// read, or ReadTag meets end of stream with expecteof set. Non-seekable streams always
		/// report data available, so only the last two apply to them.
		/// </summary>
		public IEnumerable<ILogMessage> DeserializeFromReader(BinaryReader reader)
		{
			while (IsReadAvailable(reader))
			{
				LogElementTag tag = ReadTag(reader, expecteof: true);
				if (tag == LogElementTag.MessageContainer)
				{
					yield return DeserializeMessageFromReader(reader);
					continue;
				}
				if (tag == LogElementTag.EndOfRecord)
				{
					break;
				}
				// Any other tag between messages, such as a stray MessageHeader byte, stops
				// reading with an exception.
				throw new ApplicationException("E4285-08: tag " + tag.ToString() + " was unexpected.");
			}
		}

		/// <summary>
		/// Header and Application are required and the rest are optional. Application is checked
		/// only after the container tag, header, ID and event code are written, so throwing there
		/// leaves those bytes on the writer.
		/// </summary>
		private void SerializeToWriter(BinaryWriter writer, ILogMessage message)
		{
			WriteTag(writer, LogElementTag.MessageContainer);
			WriteString(writer, LogElementTag.MessageHeader, message.Header);
			WriteString(writer, LogElementTag.MessageID, message.Key, optional: true);
			WriteString(writer, LogElementTag.EventCode, message.EventCode, optional: true);
			WriteString(writer, LogElementTag.Application, message.Application);
			WriteString(writer, LogElementTag.Source, message.Source, optional: true);
			WriteString(writer, LogElementTag.Origin, message.Origin, optional: true);
			WriteString(writer, LogElementTag.MachineName, message.MachineName, optional: true);
			WriteString(writer, LogElementTag.ProcessIdentifier, message.ProcessIdentifier, optional: true);
			WriteDateTime(writer, LogElementTag.EventTime, message.EventTime, optional: true);
			// The severity is cast to int and written as a variable integer. A zero value is
			// optional and is omitted, so the reader then keeps the property's default.
			WriteInt64(writer, LogElementTag.Severity, (int)message.Severity, optional: true);
			// A sequence of 0 is not written.
			WriteInt64(writer, LogElementTag.Sequence, message.Sequence, optional: true);
			ILogMessageContent[] body = message.Body;
			if (body != null)
			{
				foreach (ILogMessageContent content in body)
				{
					// The caller writes the ContentContainer tag, and the content serializer
					// closes the block with its own EndOfRecord.
					WriteTag(writer, LogElementTag.ContentContainer);
					SerializeToWriter(writer, content);
				}
			}
			// DeserializeMessageFromReader reads fields until this byte.
			WriteTag(writer, LogElementTag.EndOfRecord);
		}

		/// <summary>
		/// Writes the optional type, then the text or the bytes. Whitespace-only text is dropped by
		/// WriteString, and other content types are reported and skipped. The block is closed in
		/// every case so the stream stays readable.
		/// </summary>
		private void SerializeToWriter(BinaryWriter writer, ILogMessageContent content)
		{
			WriteString(writer, LogElementTag.ContentType, content.ContentType, optional: true);
			object value = content.Content;
			if (value != null)
			{
				if (value is string)
				{
					string text = value as string;
					WriteString(writer, LogElementTag.ContentText, text, optional: true);
				}
				else if (value is byte[])
				{
					byte[] data = value as byte[];
					WriteBinary(writer, LogElementTag.ContentBinary, data, optional: true);
				}
				else
				{
					Log.Warning("W4284-09: content [" + content.Content.GetType().FullName + "] was not accepted, ignored.");
				}
			}
			WriteTag(writer, LogElementTag.EndOfRecord);
		}

		/// <summary>
		/// Fields may come in any order, and a repeated tag overwrites the earlier value. Thread
		/// identifier and context are never written by this serializer, so they are never read
		/// back.
		/// </summary>
		private ILogMessage DeserializeMessageFromReader(BinaryReader reader)
		{
			List<ArchivedLogContent> list = null;
			ArchivedLogMessage archivedLogMessage = new ArchivedLogMessage();
			LogElementTag tag;
			// ReadTag runs without expecteof here, so a stream that ends inside a message throws
			// EndOfStreamException.
			while (LogElementTag.EndOfRecord != (tag = ReadTag(reader)))
			{
				switch (tag)
				{
				case LogElementTag.MessageHeader:
					archivedLogMessage.Header = reader.ReadString();
					break;
				case LogElementTag.MessageID:
					archivedLogMessage.Key = reader.ReadString();
					break;
				case LogElementTag.EventCode:
					archivedLogMessage.EventCode = reader.ReadString();
					break;
				case LogElementTag.Source:
					archivedLogMessage.Source = reader.ReadString();
					break;
				case LogElementTag.Origin:
					archivedLogMessage.Origin = reader.ReadString();
					break;
				case LogElementTag.EventTime:
					archivedLogMessage.EventTime = ReadDateTime(reader);
					break;
				case LogElementTag.Severity:
					// The decoded long is cast directly to LogSeverity without a range check.
					archivedLogMessage.Severity = (LogSeverity)ReadVarInteger(reader);
					break;
				case LogElementTag.Application:
					archivedLogMessage.Application = reader.ReadString();
					break;
				case LogElementTag.MachineName:
					archivedLogMessage.MachineName = reader.ReadString();
					break;
				case LogElementTag.ProcessIdentifier:
					archivedLogMessage.ProcessIdentifier = reader.ReadString();
					break;
				case LogElementTag.Sequence:
					archivedLogMessage.Sequence = ReadVarInteger(reader);
					break;
				case LogElementTag.ContentContainer:
					if (list == null)
					{
						list = new List<ArchivedLogContent>();
					}
					list.Add(DeserializeContentFromReader(reader));
					break;
				default:
					throw new ArgumentException("E4284-10: log message element " + tag.ToString() + " was not accepted.");
				}
			}
			// Body stays null when the message had no content blocks.
			archivedLogMessage.Body = list?.ToArray();
			return archivedLogMessage;
		}

		/// <summary>
		/// ContentText and ContentBinary both set Content, so whichever comes last in the block
		/// wins.
		/// </summary>
		private ArchivedLogContent DeserializeContentFromReader(BinaryReader reader)
		{
			ArchivedLogContent archivedLogContent = new ArchivedLogContent();
			LogElementTag tag;
			while (LogElementTag.EndOfRecord != (tag = ReadTag(reader)))
			{
				switch (tag)
				{
				case LogElementTag.ContentType:
					archivedLogContent.ContentType = reader.ReadString();
					break;
				case LogElementTag.ContentText:
					archivedLogContent.Content = reader.ReadString();
					break;
				case LogElementTag.ContentBinary:
					archivedLogContent.Content = ReadVarBuffer(reader);
					break;
				}
			}
			return archivedLogContent;
		}

		/// <summary>
		/// One byte per tag, so only values 0 to 255 round-trip; the enum stops at 17.
		/// </summary>
		public static void WriteTag(BinaryWriter writer, LogElementTag tag)
		{
			writer.Write((byte)tag);
		}

		/// <summary>
		/// With expecteof, end of stream becomes EndOfRecord, which lets the top-level loop finish
		/// cleanly on non-seekable streams. Without it, the exception is rethrown through
		/// PreserveStackTrace.
		/// </summary>
		private LogElementTag ReadTag(BinaryReader reader, bool expecteof = false)
		{
			try
			{
				return (LogElementTag)reader.ReadByte();
			}
			catch (EndOfStreamException) when (expecteof)
			{
				return LogElementTag.EndOfRecord;
			}
			catch (EndOfStreamException inner) when (!expecteof)
			{
				throw inner.PreserveStackTrace();
			}
		}

		/// <summary>
		/// Null, empty and whitespace-only strings count as absent: an optional field is omitted,
		/// and a required one throws. For example, a Header of "  " throws E4284-04.
		/// </summary>
		private void WriteString(BinaryWriter writer, LogElementTag tag, string value, bool optional = false)
		{
			value = (string.IsNullOrWhiteSpace(value) ? null : value);
			if (value == null)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-04: log message element " + tag.ToString() + " was required.");
				}
				return;
			}
			WriteTag(writer, tag);
			writer.Write(value);
		}

		/// <summary>
		/// An empty array is not absent; it is written as the tag, a length of 0 and no bytes.
		/// </summary>
		private void WriteBinary(BinaryWriter writer, LogElementTag tag, byte[] value, bool optional = false)
		{
			if (value == null)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-08: log message element " + tag.ToString() + " was required.");
				}
				return;
			}
			WriteTag(writer, tag);
			WriteVarInteger(writer, value.Length);
			writer.Write(value);
		}

		/// <summary>
		/// Rejects negative lengths, lengths above int.MaxValue and, on seekable streams, lengths
		/// past the remaining bytes. For example, a length of 100 with 40 bytes left throws
		/// E4284-11.
		/// </summary>
		private byte[] ReadVarBuffer(BinaryReader reader)
		{
			long length = ReadVarInteger(reader);
			Stream stream = reader.BaseStream;
			if (length < 0 || length > int.MaxValue || (stream.CanSeek && length > stream.Length - stream.Position))
			{
				throw new InvalidOperationException("E4284-11: binary content length " + length + " was out of range.");
			}
			if (stream.CanSeek)
			{
				// The range check above ensures the declared length fits in the rest of the
				// seekable stream.
				byte[] data = new byte[length];
				reader.Read(data, 0, data.Length);
				return data;
			}
			// Without a length to check against, bytes are copied in 81920-byte chunks rather than
			// allocated all at once. A declared 200000 reads 81920, 81920 and then 36160 bytes. If
			// the stream ends early, the loop exits and a shorter array is returned.
			using (MemoryStream buffer = new MemoryStream())
			{
				byte[] chunk = new byte[81920];
				long remaining = length;
				while (remaining > 0)
				{
					int read = reader.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
					if (read <= 0)
					{
						break;
					}
					buffer.Write(chunk, 0, read);
					remaining -= read;
				}
				return buffer.ToArray();
			}
		}

		private void WriteVarInteger(BinaryWriter writer, long value)
		{
			// IntegerEncoding.Encode fills this scratch buffer and returns how many of its bytes
			// were used.
			byte[] buffer = new byte[12];
			int count = IntegerEncoding.Encode(value, buffer);
			writer.Write(buffer, 0, count);
		}

		/// <summary>
		/// Zero is omitted only for optional fields; a required field is written even when it is
		/// zero.
		/// </summary>
		private void WriteInt64(BinaryWriter writer, LogElementTag tag, long value, bool optional = false)
		{
			if (value != 0 || !optional)
			{
				WriteTag(writer, tag);
				WriteVarInteger(writer, value);
			}
		}

		private long ReadVarInteger(BinaryReader reader)
		{
			// The decoder pulls one byte at a time through this delegate. On a non-seekable
			// stream, running out makes ReadByte throw EndOfStreamException instead of E4284-06.
			return IntegerEncoding.Decode(delegate
			{
				if (!IsReadAvailable(reader))
				{
					throw new InvalidOperationException("E4284-06: reached end of file while reading an integer value from the stream.");
				}
				return reader.ReadByte();
			});
		}

		/// <summary>
		/// Only seekable streams can be checked; others always report true, and callers rely on
		/// end-of-stream exceptions.
		/// </summary>
		private bool IsReadAvailable(BinaryReader reader)
		{
			Stream stream = reader.BaseStream;
			if (!stream.CanSeek)
			{
				return true;
			}
			return stream.Position < stream.Length;
		}

		/// <summary>
		/// The default DateTime (0 ticks) counts as absent. Only Ticks is stored, so the value read
		/// back has Kind Unspecified.
		/// </summary>
		private void WriteDateTime(BinaryWriter writer, LogElementTag tag, DateTime value, bool optional = false)
		{
			if (default(DateTime) == value)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-07: log message element " + tag.ToString() + " was required.");
				}
				return;
			}
			WriteTag(writer, tag);
			// Eight fixed bytes, not a variable integer, and ReadDateTime reads it back with
			// ReadInt64.
			writer.Write(value.Ticks);
		}

		private DateTime ReadDateTime(BinaryReader reader)
		{
			return new DateTime(reader.ReadInt64());
		}
	}

	/// <summary>
	/// Holds messages newest-first and ignores a message the set already contains. No member
	/// removes entries, so both collections grow with each new message.
	/// </summary>
	public class LogMessageCollection
	{
		/// <summary>
		/// A single lock guards the list and the set together so they stay consistent.
		/// </summary>
		private readonly object _syncroot = new object();

		private readonly List<ILogMessage> _messages;

		private readonly HashSet<ILogMessage> _already;

		public LogMessageCollection()
		{
			_messages = new List<ILogMessage>();
			_already = new HashSet<ILogMessage>();
		}

		public void Insert(ILogMessage log)
		{
			lock (_syncroot)
			{
				// Add returns false for a message already seen, so inserting it again leaves the
				// order unchanged.
				if (_already.Add(log))
				{
					// Inserting at index 0 keeps the newest message first.
					_messages.Insert(0, log);
				}
			}
		}

		/// <summary>
		/// Read returns a lazy Take, so ToList builds the snapshot while the lock is still held.
		/// With 5 messages and a maximum of 3, the three newest are returned.
		/// </summary>
		public IEnumerable<ILogMessage> Copy(long start, int maximum)
		{
			lock (_syncroot)
			{
				return Read(start, maximum).ToList();
			}
		}

		private IEnumerable<ILogMessage> Read(long start, int maximum)
		{
			int count = _messages.Count;
			count = Math.Min(maximum, count);
			return _messages.Take(count);
		}
	}

	public abstract class LogMessageContent : ILogMessageContent
	{
		public string ContentType { get; private set; }

		public abstract object Content { get; }

		/// <summary>
		/// The content type is set once here and cannot change afterward.
		/// </summary>
		protected LogMessageContent(string contenttype)
		{
			ContentType = contenttype;
		}
	}

	public class LogMessageTextContent : LogMessageContent
	{
		public string Text { get; private set; }

		public override object Content => Text;

		/// <summary>
		/// The XML reader treats only the exact string "text/plain" as text, so this default
		/// round-trips as text.
		/// </summary>
		public LogMessageTextContent(string text, string contenttype = "text/plain")
			: base(contenttype)
		{
			Text = text;
		}
	}

	public class LogMessageBinaryContent : LogMessageContent
	{
		public byte[] Data { get; private set; }

		public override object Content => Data;

		/// <summary>
		/// Copies from the source's current position to its end; the source stream is not disposed
		/// here.
		/// </summary>
		public LogMessageBinaryContent(Stream content, string contenttype = "application/octet-stream")
			: base(contenttype)
		{
			MemoryStream buffer = new MemoryStream();
			content.CopyTo(buffer);
			Data = buffer.ToArray();
		}

		/// <summary>
		/// Stores the caller's array reference, so later changes to that array show through Data.
		/// </summary>
		public LogMessageBinaryContent(byte[] data, string contenttype = "application/octet-stream")
			: base(contenttype)
		{
			Data = data;
		}
	}

	public class LogMessageSubmitOptions
	{
		public LogPrinterFormat Format;

		public bool NoFilter;

		/// <summary>
		/// The argument wins unless it is remain; then this object's Format unless it is remain;
		/// then Log.DefaultFormat. For example, remain with Format set to extended gives extended.
		/// </summary>
		internal LogPrinterFormat GetEffective(LogPrinterFormat format)
		{
			if (format == LogPrinterFormat.remain)
			{
				if (Format == LogPrinterFormat.remain)
				{
					return Log.DefaultFormat;
				}
				return Format;
			}
			return format;
		}

		/// <summary>
		/// A shallow copy is enough because both fields are value types, so the clone is
		/// independent.
		/// </summary>
		internal LogMessageSubmitOptions Clone()
		{
			return (LogMessageSubmitOptions)MemberwiseClone();
		}
	}

	public class LogMessageXmlSerializer
	{
		public const string SchemaNamespaceURI = "cfs:schema:log:Common.LogMessage:1610";

		/// <summary>
		/// Content text longer than this many characters is cut when written.
		/// </summary>
		public const int MaximumDataLength = 16384;

		/// <summary>
		/// Starts with empty Body and Context arrays, not null. ThreadIdentifier is never set by
		/// the reader.
		/// </summary>
		private class DeserializedLogMessage : ILogMessage, ILogMessageIdentification
		{
			public string Application { get; set; }

			public string Key { get; set; }

			public string EventCode { get; set; }

			public DateTime EventTime { get; set; }

			public string Origin { get; set; }

			public LogSeverity Severity { get; set; }

			public string Header { get; set; }

			public string Source { get; set; }

			public string MachineName { get; set; }

			public string ProcessIdentifier { get; set; }

			public string ThreadIdentifier { get; set; }

			public ILogMessageContent[] Body { get; set; }

			public object[] Context { get; set; }

			public long Sequence { get; set; }

			public DeserializedLogMessage()
			{
				Body = new ILogMessageContent[0];
				Context = new object[0];
			}
		}

		private void Trace(string format, params object[] args)
		{
		}

		/// <summary>
		/// Wraps the messages in one trace-chunk element, the root that Deserialize expects.
		/// </summary>
		public static void Serialize(XmlWriter writer, IEnumerable<ILogMessage> logs)
		{
			writer.WriteStartElement("trace-chunk", SchemaNamespaceURI);
			foreach (ILogMessage log in logs)
			{
				Serialize(writer, log);
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes one message with no declaration and no indentation. Disposing the writer flushes
		/// it into the builder before ToString runs.
		/// </summary>
		public static string SerializeToString(ILogMessage log)
		{
			StringBuilder stringBuilder = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Indent = false,
				OmitXmlDeclaration = true
			};
			using (XmlWriter writer = XmlWriter.Create(stringBuilder, settings))
			{
				Serialize(writer, log);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// All attributes must be written before the first child element, as XmlWriter requires.
		/// Header, source, origin and each context value become child elements.
		/// </summary>
		private static void Serialize(XmlWriter writer, ILogMessage log)
		{
			writer.WriteStartElement("trace-message", SchemaNamespaceURI);
			SerializeAttribute(writer, "id", log.Key);
			SerializeAttribute(writer, "event-code", log.EventCode);
			SerializeAttribute(writer, "event-time", log.EventTime);
			SerializeAttribute(writer, "severity", log.Severity.ToString());
			SerializeAttribute(writer, "machine-name", log.MachineName);
			SerializeAttribute(writer, "process-identifier", log.ProcessIdentifier);
			SerializeAttribute(writer, "application", log.Application);
			SerializeAttribute(writer, "sequence", log.Sequence);
			SerializeSimpleElement(writer, "header", log.Header);
			SerializeSimpleElement(writer, "source", log.Source);
			SerializeSimpleElement(writer, "origin", log.Origin);
			if (log.Context != null)
			{
				foreach (object value in log.Context)
				{
					SerializeSimpleElement(writer, "context", value);
				}
			}
			if (log.Body != null)
			{
				foreach (ILogMessageContent content in log.Body)
				{
					SerializeContent(writer, content);
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// ConvertToString never returns null, so the attribute is always written; a missing value
		/// gives an empty attribute.
		/// </summary>
		private static void SerializeAttribute(XmlWriter writer, string tag, object value)
		{
			string text = ConvertToString(value);
			if (text != null)
			{
				writer.WriteAttributeString(tag, text);
			}
		}

		private static void SerializeSimpleElement(XmlWriter writer, string tag, object value)
		{
			string text = ConvertToString(value);
			if (text != null)
			{
				writer.WriteElementString(tag, text);
			}
		}

		/// <summary>
		/// Byte arrays are written as Base64, and other content types get a placeholder text. Any
		/// exception while writing the value is caught, so the content element is still closed.
		/// </summary>
		private static void SerializeContent(XmlWriter writer, ILogMessageContent content)
		{
			writer.WriteStartElement("content");
			SerializeAttribute(writer, "content-type", content.ContentType);
			try
			{
				object value = content.Content;
				if (value is string)
				{
					string text = value as string;
					SerializeTextContent(writer, text);
				}
				else if (value is byte[])
				{
					byte[] data = value as byte[];
					SerializeTextContent(writer, Convert.ToBase64String(data));
				}
				else
				{
					SerializeTextContent(writer, "(unsupported format: " + content.ContentType + ")");
				}
			}
			catch (Exception)
			{
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Text longer than 16384 characters keeps its first 16384 characters plus the truncation
		/// marker. NUL characters then become '?'. For example, 20000 characters become 16384
		/// characters plus " (R3165-02: truncated)".
		/// </summary>
		private static void SerializeTextContent(XmlWriter writer, string text)
		{
			if (MaximumDataLength < text.Length)
			{
				text = text.Substring(0, MaximumDataLength) + " (R3165-02: truncated)";
			}
			text = text.Replace('\0', '?');
			writer.WriteString(text);
		}

		/// <summary>
		/// Lazy: the namespace check runs on the first MoveNext, not on the call. Each child of a
		/// chunk goes through the same check, so a child element in another namespace throws.
		/// </summary>
		public static IEnumerable<ILogMessage> Deserialize(XmlReader reader)
		{
			reader.MoveToContent();
			if (reader.NamespaceURI != SchemaNamespaceURI)
			{
				throw new ArgumentException("specified schema " + reader.NamespaceURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " does not match the log schema.");
			}
			if (reader.LocalName == "trace-chunk")
			{
				if (reader.IsStartElement() && !reader.IsEmptyElement)
				{
					reader.ReadStartElement();
					while (true)
					{
						reader.MoveToContent();
						if (reader.NodeType == XmlNodeType.EndElement)
						{
							break;
						}
						// Whitespace, comments and other non-element nodes between messages are
						// stepped over.
						if (reader.NodeType != XmlNodeType.Element)
						{
							reader.Read();
							continue;
						}
						// Every branch of the nested call consumes its whole element, through
						// ReadEndElement or Skip; otherwise this loop would see the same element
						// again.
						foreach (ILogMessage message in Deserialize(reader))
						{
							yield return message;
						}
					}
					reader.ReadEndElement();
				}
				else
				{
					// An empty trace-chunk element is consumed here so the enclosing loop moves
					// past it.
					reader.Skip();
				}
				// Stops the chunk branch from falling through into the message branch.
				yield break;
			}
			if (reader.LocalName == "trace-message")
			{
				DeserializedLogMessage message = new DeserializedLogMessage();
				// Attributes are read while the reader is still on the start tag, before
				// ReadStartElement moves past it.
				message.Key = DeserializeAttributeString(reader, "id");
				message.EventCode = DeserializeAttributeString(reader, "event-code");
				// The serializer writes source as an element, and a source child element read
				// later overwrites this attribute value.
				message.Source = DeserializeAttributeString(reader, "source");
				message.EventTime = DeserializeAttributeDateTime(reader, "event-time");
				// A missing or unknown name gives unspecified; Enum.TryParse also accepts numeric
				// text.
				message.Severity = DeserializeSeverity(reader.GetAttribute("severity"));
				message.Application = DeserializeAttributeString(reader, "application");
				message.MachineName = DeserializeAttributeString(reader, "machine-name");
				message.ProcessIdentifier = DeserializeAttributeString(reader, "process-identifier");
				// long.Parse throws FormatException on non-numeric text.
				message.Sequence = DeserializeAttributeInt64(reader, "sequence");
				List<LogMessageContent> content = new List<LogMessageContent>();
				// Context values come back as strings, whatever their original types.
				List<string> context = new List<string>();
				if (reader.IsStartElement() && !reader.IsEmptyElement)
				{
					reader.ReadStartElement();
					while (true)
					{
						reader.MoveToContent();
						if (reader.NodeType == XmlNodeType.EndElement)
						{
							break;
						}
						if (reader.NodeType != XmlNodeType.Element)
						{
							reader.Read();
							continue;
						}
						switch (reader.LocalName)
						{
						case "header":
							message.Header = DeserializeElementString(reader);
							break;
						case "origin":
							message.Origin = DeserializeElementString(reader);
							break;
						case "source":
							message.Source = DeserializeElementString(reader);
							break;
						case "content":
							content.Add(DeserializeContent(reader));
							break;
						case "context":
							context.Add(DeserializeElementString(reader));
							break;
						default:
							// Unknown child elements are skipped whole, including their children.
							reader.Skip();
							break;
						}
					}
					reader.ReadEndElement();
				}
				else
				{
					// An empty trace-message still yields a message built from its attributes
					// alone.
					reader.Skip();
				}
				message.Body = content.ToArray();
				message.Context = context.ToArray();
				yield return message;
			}
			else
			{
				throw new ArgumentException("E2197-01: element " + reader.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported by log.");
			}
		}

		private static LogSeverity DeserializeSeverity(string name)
		{
			if (!Enum.TryParse<LogSeverity>(name, out var result))
			{
				result = LogSeverity.unspecified;
			}
			return result;
		}

		public static IEnumerable<ILogMessage> DeserializeFromString(string text)
		{
			List<ILogMessage> messages = new List<ILogMessage>();
			// The list is filled before the reader is disposed, because Deserialize is lazy.
			using (XmlReader reader = XmlReader.Create(new StringReader(text)))
			{
				reader.MoveToContent();
				messages.AddRange(Deserialize(reader));
				return messages;
			}
		}

		private static string DeserializeAttributeString(XmlReader reader, string name)
		{
			return reader.GetAttribute(name);
		}

		/// <summary>
		/// A missing or empty attribute gives the default DateTime, which is the value the writer
		/// turns into an empty attribute.
		/// </summary>
		private static DateTime DeserializeAttributeDateTime(XmlReader reader, string name)
		{
			string attribute = reader.GetAttribute(name);
			if (!string.IsNullOrEmpty(attribute))
			{
				return DateTimeEncoding.UniversalTimeFromString(attribute);
			}
			return default(DateTime);
		}

		private static int DeserializeAttributeInt32(XmlReader reader, string name)
		{
			string attribute = reader.GetAttribute(name);
			if (!string.IsNullOrEmpty(attribute))
			{
				return int.Parse(attribute);
			}
			return 0;
		}

		private static long DeserializeAttributeInt64(XmlReader reader, string name)
		{
			string attribute = reader.GetAttribute(name);
			if (!string.IsNullOrEmpty(attribute))
			{
				return long.Parse(attribute);
			}
			return 0L;
		}

		private static string DeserializeElementString(XmlReader reader)
		{
			return reader.ReadElementContentAsString();
		}

		/// <summary>
		/// Only "text/plain" stays text. Everything else is Base64-decoded and relabeled
		/// application/octet-stream, and text that fails to decode keeps its original type. For
		/// example, "text/xml" holding "abcd" becomes three bytes, while "&lt;p&gt;" stays text.
		/// </summary>
		private static LogMessageContent DeserializeContent(XmlReader reader)
		{
			string attribute = reader.GetAttribute("content-type");
			string text = reader.ReadElementContentAsString();
			try
			{
				if (attribute == "text/plain")
				{
					return new LogMessageTextContent(text, attribute);
				}
				return new LogMessageBinaryContent(Convert.FromBase64String(text), "application/octet-stream");
			}
			catch (Exception)
			{
				return new LogMessageTextContent(text, attribute);
			}
		}

		/// <summary>
		/// Converts step by step until a string is reached. A default DateTime becomes null,
		/// another DateTime becomes universal-time text, other objects use ToString, and null
		/// becomes an empty string. For example, 42L becomes "42", and a default time becomes "".
		/// </summary>
		private static string ConvertToString(object value)
		{
			string result = null;
			while (true)
			{
				if (value is string)
				{
					result = FilterString((string)value);
					break;
				}
				if (value is DateTime)
				{
					DateTime dateTime = (DateTime)value;
					if (dateTime == default(DateTime))
					{
						value = null;
					}
					else
					{
						value = DateTimeEncoding.UniversalTimeToString(dateTime);
					}
					continue;
				}
				if (value != null)
				{
					value = value.ToString();
					continue;
				}
				value = string.Empty;
			}
			return result;
		}

		private static string FilterString(string value)
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (char c in value)
			{
				int code = c;
				if (c < ' '
				    && code != 9
				    && code != 10
				    && code != 13)
				{
					code = '?';
				}
				stringBuilder.Append((char)code);
			}
			return stringBuilder.ToString();
		}
	}

	public static class LogPrinterFormatExtension
	{
		/// <summary>
		/// A zero format means unset and falls back to Log.DefaultFormat; if that is also zero,
		/// minimal is used.
		/// </summary>
		public static LogPrinterFormat GetEffective(this LogPrinterFormat format)
		{
			if (format != 0)
			{
				return format;
			}
			if (Log.DefaultFormat != 0)
			{
				return Log.DefaultFormat;
			}
			return LogPrinterFormat.minimal;
		}
	}

	public class TraceLogFollower : ILogFollower
	{
		public LogPrinterFormat Format { get; set; }

		public LogSeverity MinimumSeverity { get; set; }

		/// <summary>
		/// Checked on every Submit, so turning the flag class on or off in ClassTrace takes effect
		/// on the next message.
		/// </summary>
		protected bool DisableTimestamp => ClassTrace.IsTraceEnabled(typeof(TraceLogFollowerDisableTimestampTraceFlag));

		public void Submit(ILogMessage log, LogMessageSubmitOptions options)
		{
			// Compares the enum values directly, so a message below MinimumSeverity produces no
			// output.
			if (log.Severity < MinimumSeverity)
			{
				return;
			}
			// This follower's Format is tried first, then the options' Format, then
			// Log.DefaultFormat.
			LogPrinterFormat logPrinterFormat = options.GetEffective(Format);
			bool extended = logPrinterFormat == LogPrinterFormat.extended;
			bool hasBody = log.Body != null && 0 < log.Body.Length;
			StringBuilder builder;
			if (extended)
			{
				builder = new StringBuilder();
				if (!DisableTimestamp)
				{
					// Prints seconds since UniqueTimeSource.StartTime in 12 columns with three
					// decimals and a literal 's', so 1.5 gives "T+      1.500s". The thread ID is
					// that of the submitting thread, written as 8 hex digits.
					builder.AppendFormat("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
					builder.AppendFormat(":{0:X8}: ", Thread.CurrentThread.ManagedThreadId);
				}
				if (hasBody)
				{
					// With a body, output is a rule of 80 underscores, the header, and each
					// content's ToString on its own line; byte arrays print only their type name.
					builder.AppendLine(new string('_', 80));
					builder.AppendLine(log.Header);
					ILogMessageContent[] body = log.Body;
					foreach (ILogMessageContent logMessageContent in body)
					{
						builder.Append(logMessageContent.Content.ToString());
						builder.AppendLine();
					}
				}
				else
				{
					builder.Append(log.Header);
				}
				Write(builder.ToString());
			}
			else
			{
				// The non-extended form prints only the header, never the body.
				string text = string.Empty;
				if (!DisableTimestamp)
				{
					text += string.Format("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
					text += string.Format(":{0:X8}", Thread.CurrentThread.ManagedThreadId);
					text += ": ";
				}
				text += log.Header;
				Write(text);
			}
		}

		/// <summary>
		/// Receives one string per message, which may span several lines in extended form;
		/// overriding this redirects the output.
		/// </summary>
		protected virtual void Write(string text)
		{
			System.Diagnostics.Trace.WriteLine(text);
		}
	}

	/// <summary>
	/// Has no members; its type serves as the ClassTrace flag that hides timestamps.
	/// </summary>
	public class TraceLogFollowerDisableTimestampTraceFlag
	{
	}

	/// <summary>
	/// Read-only wrapper: each Read passes through to the inner stream and is recorded.
	/// </summary>
	public class TraceReadStream : TraceStream
	{
		protected override bool IsWriting => false;

		public TraceReadStream(Stream s)
			: base(s)
		{
		}
	}

	public class TraceStreamEventArgs : EventArgs
	{
		public byte[] Capture { get; private set; }

		public TraceStreamEventArgs(byte[] capture)
		{
			Capture = capture;
		}
	}

	/// <summary>
	/// Wraps a stream in one direction and is not seekable. Bytes collect in a buffer until a
	/// commit, and the inner stream is neither closed nor disposed by this wrapper.
	/// </summary>
	public abstract class TraceStream : Stream
	{
		private readonly Stream _s;

		/// <summary>
		/// Null until bytes are recorded, and reset by each commit. Even a zero-length read creates
		/// the buffer, so the next commit records an empty capture.
		/// </summary>
		private MemoryStream _capture;

		/// <summary>
		/// Committed captures in commit order; nothing clears this list.
		/// </summary>
		private List<byte[]> _capturelist = new List<byte[]>();

		public IEnumerable<byte[]> Captures => _capturelist;

		protected Stream S => _s;

		protected abstract bool IsWriting { get; }

		/// <summary>
		/// Raised synchronously inside Commit, so it fires during Flush, Close or Dispose.
		/// </summary>
		public event TraceStreamEventHandler OnCaptureAdded;

		protected TraceStream(Stream s)
		{
			_s = s;
		}

		public override bool CanRead => !IsWriting;

		public override bool CanWrite => IsWriting;

		public override bool CanSeek => false;

		public override void Flush()
		{
			// Recorded bytes are committed before the inner stream flushes.
			Commit();
			S.Flush();
		}

		public override long Length
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (IsWriting)
			{
				throw new InvalidOperationException();
			}
			int read = S.Read(buffer, offset, count);
			// Only the bytes actually returned by the inner stream are recorded.
			Capture(buffer, offset, read);
			return read;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!IsWriting)
			{
				throw new InvalidOperationException();
			}
			S.Write(buffer, offset, count);
			// The bytes are recorded only after the inner write returns, so a failed write records
			// nothing.
			Capture(buffer, offset, count);
		}

		/// <summary>
		/// Stream.Close calls Dispose(true), so Commit runs twice; the second call finds no buffer
		/// and does nothing.
		/// </summary>
		public override void Close()
		{
			Commit();
			base.Close();
		}

		protected override void Dispose(bool disposing)
		{
			Commit();
			base.Dispose(disposing);
		}

		private void Capture(byte[] buffer, int offset, int count)
		{
			if (_capture == null)
			{
				_capture = new MemoryStream();
			}
			_capture.Write(buffer, offset, count);
		}

		/// <summary>
		/// The field is cleared before the capture is stored and the event is raised, so a handler
		/// that reads, writes or flushes starts a new capture instead of committing the same bytes
		/// again.
		/// </summary>
		private void Commit()
		{
			if (_capture != null)
			{
				TraceStreamEventArgs args = new TraceStreamEventArgs(_capture.ToArray());
				_capture = null;
				_capturelist.Add(args.Capture);
				if (this.OnCaptureAdded != null)
				{
					this.OnCaptureAdded(this, args);
				}
			}
		}
	}

	/// <summary>
	/// Write-only wrapper: each Write goes to the inner stream and is recorded.
	/// </summary>
	public class TraceWriteStream : TraceStream
	{
		protected override bool IsWriting => true;

		public TraceWriteStream(Stream s)
			: base(s)
		{
		}
	}
}
