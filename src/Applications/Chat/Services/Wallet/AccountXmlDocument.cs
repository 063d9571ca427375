using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Common;
using Common.Xml;
using Applications.Chat.Data.Wallet;
using System.Threading.Tasks;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// AccountXmlCapture represents an intermediate stream state
	/// as retrieved using @AccountXmlDocument.CaptureCurrent, which
	/// may be intermediately restored to the current stream position
	/// using @AccountXmlDocument.CaptureResume.
	/// </summary>
	public class AccountXmlCapture
	{
		/// <summary>
		/// R4593-25: captured stream position.
		/// </summary>
		public long Position;

		/// <summary>
		/// R4594-02a: digest of content up to the captured position.
		/// </summary>
		public byte[] Digest;
	}

	/// <summary>
	/// AccountXmlDocument wraps a seekable stream that holds a fragment-level XML account file: a
	/// leading WalletParameters element followed by appended records, each preceded by a comment
	/// line. Reads rewind the shared stream, and appends must start at its end.
	/// </summary>
	public sealed class AccountXmlDocument : IDisposable
	{
		/// <summary>
		/// R4591-08: private account object XML namespace URI.
		/// </summary>
		public const string AdfNamespaceURI = "urn:walletvendor.example:adf4591";

		/// <summary>
		/// M4593-03: runtime identifier-object tag
		/// (for debugging and tracing support!)
		/// </summary>
		int ID { get; }

		/// <summary>
		/// M4592-21: output stream to the account XML document.
		/// </summary>
		Stream Content { get; }

		/// <summary>
		/// M4595-21: top-level parameters shortcut.
		/// </summary>
		public WalletAccountParameters Parameters => this._wap.Value;
		#region -- reader access --------------------------------------------
		/// <summary>
		/// M4592-28: XML specific enforcement of XML reader use.
		/// </summary>
		static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings()
		{
			ConformanceLevel = ConformanceLevel.Fragment,
			CloseInput = false,
		};

		/// <summary>
		/// R4593-16: re-enumerable reader access.
		/// </summary>
		Lazy<XmlReader> _reader;

		/// <summary>
		/// M4595-22: lazily validated wallet account parameters.
		/// </summary>
		Lazy<WalletAccountParameters> _wap;

		/// <summary>
		/// R4593-17: create new or access existing reader.
		/// </summary>
		XmlReader Reader => this._reader.Value;
		#endregion

		#region -- constructor methods --------------------------------------
		/// <summary>
		/// M4592-09: construct account document object instance
		/// using an encapsulated input/output stream pointing
		/// to the targeted account XML stream.
		/// </summary>
		public AccountXmlDocument(Stream content)
		{
			this.ID = ObjectNumberFactory.GetNextID();
			content = content?? throw new ArgumentNullException(nameof(content));
			// Seeking is required because rereading, checksumming and CopyTo all rewind the stream
			// to 0 and then restore its position.
			if (content.CanSeek == false) throw new NotSupportedException("E4591-06: seekable stream required.");
			this.Content = content;

			// invalidate @reader, @validator:
			this.InvalidateReader();
		}
		#endregion
		#region -- Debug support methods ------------------------------------
		/// <summary>
		/// Debug.verbosity state(default: M4590-17 false)
		/// </summary>
		bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(AccountXmlDocument));

		/// <summary>
		/// M4592-33: default object formatter (override!)
		/// </summary>
		public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

		/// <summary>
		/// M4589-04: debugging support.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, string message, params object[] data) { }

		/// <summary>
		/// M4540-05: debugging support.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// M4589-07: abort unless @condition is met.
		/// </summary>
		private void Check(bool condition, string message = null)
		{
			if (!condition) throw new ApplicationException(message ?? "E4592-01: CHAT account XML check.");
		}
		#endregion
		#region -- Interface: IDisposable -----------------------------------
		public void Dispose()
		{
			Content.Dispose();
		}
		#endregion
		#region -- Interface ------------------------------------------------

		/// <summary>
		/// M4592-14: invalidates reader and re-initializes @validator, as
		/// commonly employed in encapsulation of state-changing methods.
		/// </summary>
		private void InvalidateReader()
		{
			// invalidate all @_reader and @_parameters
			if (this._reader == null || this._reader.IsValueCreated)
			{
				// A reader that was never created is reused; one that has already consumed content
				// is replaced, because the new lazy rewinds the stream to 0 when it runs.
				this._reader = new Lazy<XmlReader>(ValidateReader);
			}
			// validate parameters:
			this._wap = new Lazy<WalletAccountParameters>(ValidateParameters);
		}

		/// <summary>
		/// M4592-18: create reader
		/// </summary>
		private XmlReader ValidateReader()
		{
			// The reader shares Content with the writers, so it must start at 0; later writes move
			// the position, which is why WriteParameters invalidates the reader.
			this.Content.Position = 0;
			return XmlReader.Create(this.Content, ReaderSettings);
		}

		/// <summary>
		/// M4595-09: validate and initialize parameters.
		/// </summary>
		private WalletAccountParameters ValidateParameters()
		{
			// M4593-04: content is required:
			if (0 < this.Content.Length)
			{
				// M4593-05: read first document:
				var doc = this.ReadNextDocument();
				// A stream holding only comments or whitespace yields no document, so Parameters
				// is null, just as it is for a zero-length file.
				if (doc != null)
				{
					// M4592-29: validate parameters element container:
					Check(doc.DocumentElement != null);
					// Every check below throws ApplicationException, so a wrong root namespace or
					// name fails on the first read of Parameters rather than at construction.
					var root = doc.DocumentElement;
					Check(root != null);
					Check(root.NamespaceURI == AdfNamespaceURI,
						"E4592-09: wallet namespace expected.");
					Check(root.LocalName == "WalletParameters");

					// M4592-30: report parameters object instance:
					return new WalletAccountParameters()
					{
						Label = root.ReadAttributeString("Label"),
						Scheme = root.ReadAttributeString("Scheme"),
						Owner = root.ReadAttributeString("Owner"),
						Unit = root.ReadAttributeString("Unit", true),
					};
				}
			}
			// A null result is what WriteParameters relies on to accept an empty file.
			return null;
		}

		/// <summary>
		/// M4592-31: save @content sequence boundary.
		/// </summary>
		public async Task<AccountXmlCapture> CaptureCurrent()
		{
			var capture = new AccountXmlCapture();
			// The captured position is the current write point; the digest covers every byte
			// before it, so a later resume can detect changes to that prefix.
			capture.Position = this.Content.Position;
			capture.Digest = await ComputeChecksum(capture.Position);
			return capture;
		}

		/// <summary>
		/// M4592-32: restore account document @content.
		/// </summary>
		public async Task<bool> CaptureResume(AccountXmlCapture capture)
		{
			try
			{
				// The checksum is recomputed over the same prefix length, for example the first
				// 1200 bytes when Position is 1200, and compared byte for byte with the stored
				// digest.
				var digest = await ComputeChecksum(capture.Position);
				Check(digest.SequenceEqual(capture.Digest), "E5126-17: bad digest.");
				// Resuming also requires that nothing was appended after the capture, so the
				// stream length must still equal the captured position.
				Check(capture.Position == this.Content.Length, "E5126-18: EOF expected.");
				this.Content.Position = capture.Position;
				// Any failure, including a position past the end, is reported as false instead of
				// an exception, so the caller must test the result.
				return true;
			}
			catch (Exception)
			{
				// NOTE must not go undetected!
				return false;
			}
		}

		/// <summary>
		/// M4592-17: copy entire contents of document to writer.
		/// </summary>
		public void CopyTo(XmlWriter writer)
		{
			// The caller's position is saved because this method rewinds to 0, and the finally
			// block puts it back even if the writer throws.
			var pos = Content.Position;
			try
			{
				Content.Position = 0;
				using (var reader = XmlReader.Create(Content, ReaderSettings))
				{
					// initialize gross root/document element-tag:
					writer.WriteStartDocument();
					// The file has no single root element, so the copy is wrapped in an
					// AccountBook element in the account namespace to make the output a
					// well-formed document.
					writer.WriteStartElement("AccountBook", AccountXmlDocument.AdfNamespaceURI);

					// M4592-08: echo XML subset content:
					while (reader.Read())
					{
						var node = reader.NodeType;
						switch (node)
						{
							case XmlNodeType.Element:
								// Empty elements get no EndElement event from the reader, so they
								// are closed right here; other elements are closed in the
								// EndElement case.
								writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
								writer.WriteAttributes(reader, true);
								if (reader.IsEmptyElement) writer.WriteEndElement();
								break;
							case XmlNodeType.Text:
								writer.WriteString(reader.Value);
								break;
							case XmlNodeType.CDATA:
								writer.WriteCData(reader.Value);
								break;
							case XmlNodeType.Comment:
								writer.WriteComment(reader.Value);
								break;
							case XmlNodeType.EndElement:
								writer.WriteFullEndElement();
								break;
						}
					}
					// M4594-02: use gross root/document element-tag closure:
					writer.WriteEndDocument();
				}
			}
			finally
			{
				Content.Position = pos;
			}
		}

		/// <summary>
		/// M4594-05: read out next document element from circular XML file.
		/// </summary>
		public XmlDocument ReadNextDocument()
		{
			XmlDocument output = null;
			do
			{
				// MoveToContent skips comments and whitespace, such as the header comment written
				// before each record.
				Reader.MoveToContent();
				// Skip all non the document-grossroot element:
				if (Reader.NodeType == XmlNodeType.Element && Reader.LocalName != "DevelopmentContainer")
				{
					output = new XmlDocument();
					// Skip is needed after ReadSubtree so the shared reader stands past the
					// element; otherwise the next call would read the same subtree again.
					output.Load(Reader.ReadSubtree());
					Reader.Skip(); // advance to next element
					break;
				}
			} while (Reader.Read());
			// Null means the reader reached the end without finding an element.
			return output;
		}

		/// <summary>
		/// M4592-06: serialize XML document object to stream.
		/// </summary>
		public async Task WriteAsync(XmlElement element)
		{
			XmlWriter writer = null;
			StreamWriter comment = null;

			// M4592-27: use temporary buffer to not break file on error:
			MemoryStream buffer = new MemoryStream();
			// Records are only appended; writing anywhere but the end would overwrite existing
			// content and invalidate earlier capture digests.
			Check(Content.Position == Content.Length, "E5126-13: bad stream position.");
			try
			{
				// M4593-03: write header XML comment.
				var encoding = new UTF8Encoding(false);
				// leaveOpen keeps the buffer usable after the comment writer is disposed, and
				// UTF-8 without BOM avoids inserting a byte-order mark between records.
				using (comment = new StreamWriter(buffer, encoding, bufferSize: 256, leaveOpen: true))
				{
					comment.WriteLine();
					comment.WriteLine(
						"<!-- R4593-01: " + Environment.MachineName +
						", " + DateTime.UtcNow.ToString("O") + " -->");
				}

				// NOTE slightly awkward way to cast: 'using' is not good with @createwriter.
				writer = XmlWriter.Create(buffer, new XmlWriterSettings()
				{
					OmitXmlDeclaration = true,
					CloseOutput = false, // leave the buffer open
					Indent = true,
				});
				// Disposing the writer flushes it into the buffer before the buffer is copied;
				// CloseOutput is false, so the buffer stays open.
				using (writer)
				{
					// NOTE XmlElements are their own roots. Independent of other XML doc object.
					element.WriteTo(writer);
				}

				// report contents of temporary buffer:
				buffer.Position = 0;
				// The file is only touched after the whole record is serialized, so a
				// serialization error leaves the file unchanged.
				await buffer.CopyToAsync(this.Content);
				await this.Content.FlushAsync();
			}
			finally
			{
				buffer.Dispose();
			}
		}

		/// <summary>
		/// M4595-20: set parameters node, file must be empty.
		/// </summary>
		public void WriteParameters(WalletAccountParameters p)
		{
			// Parameters must be the first element, because ValidateParameters reads only the
			// first document as the WalletParameters root.
			Check(this.Content.Length == 0, "E4597-03: account file is not empty.");
			// Reading Parameters here forces the lazy validation once; on an empty file it returns
			// null.
			Check(Parameters == null, "E4597-02: parameters were already assigned.");

			// M4595-09: write parameters node:
			using (var writer = XmlWriter.Create(Content, new XmlWriterSettings()
			{
				OmitXmlDeclaration = true,
				Indent = true,
				CloseOutput = false,
			}))
			{
				writer.WriteStartElement("WalletParameters", AccountXmlDocument.AdfNamespaceURI);
				writer.WriteAttributeString("Label", p.Label);
				writer.WriteAttributeString("Owner", p.Owner);
				writer.WriteAttributeString("Scheme", p.Scheme);
				if (p.Unit != null) writer.WriteAttributeString("Unit", p.Unit);
				writer.WriteEndElement();
			}
			Content.Flush();

			// The cached parameters and the reader are stale after the write, so both are rebuilt
			// and the next read picks up the new element.
			InvalidateReader();
		}

		/// <summary>
		/// M4595-02: compute checksum, make no implicit restore step.
		/// </summary>
		async Task<byte[]> ComputeChecksum(long toposition)
		{
			// Positions beyond the end are rejected, so a capture position can never exceed the
			// data it covers.
			Check(toposition <= Content.Length, "E5126-16: bad position.");
			long savedposition = Content.Position;
			try
			{
				// IMPORTANT step to ensure vanilla checksumming:
				Content.Position = 0;
				// A null inner stream is passed, so the digest stream is used only to compute the
				// hash.
				using (var digestor = new Security.Streams.SHA256DigestWriteStream(null))
				{
					// proceed checksumming up to but not including @toposition:
					await Content.CopySectionAsync(digestor, toposition);
					return digestor.GetDigest();
				}
			}
			finally
			{
				Content.Position = savedposition;
			}
		}
		#endregion
	}
}
