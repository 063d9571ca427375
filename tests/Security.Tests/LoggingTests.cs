using System.Diagnostics;
using System.Text;
using System.Xml;
using Common;
using Common.Logging;
using Xunit;

namespace Security.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void AnErrorReachesTheConsoleThroughTheConsoleFollower()
        {
            TextWriter old = Console.Error;
            StringWriter error = new StringWriter();
            // The follower is added before Console.Error is swapped, yet the output reaches the
            // StringWriter.
            LogContext.Default.AddFollower(new ConsoleLogFollower());
            try
            {
                Console.SetError(error);
                // A header without arguments is not formatted, so its braces stay.
                Log.CreateError().WithHeader("E0000-01: {broken} header").WithExceptionData(new Exception("x")).Submit();
                Log.CreateWarning().WithHeader("W0000-02: {0} and {1}", "a", 2).Submit();
            }
            finally
            {
                // Restored in finally so a failing Submit does not leave later tests writing into
                // this StringWriter.
                Console.SetError(old);
            }
            Assert.Contains("E0000-01: {broken} header", error.ToString());
            Assert.Contains("W0000-02: a and 2", error.ToString());
        }

        /// <summary>
        /// Collects everything written to Trace so the test can search the text.
        /// </summary>
        private class Capture : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();

            public override void Write(string message) => Text.Append(message);

            public override void WriteLine(string message) => Text.AppendLine(message);
        }

        [Fact]
        public void TraceFollowerWritesWhatItFormatsAtOrAboveItsMinimum()
        {
            Capture capture = new Capture();
            // Trace.Listeners is process-wide; the listener is removed in finally so other tests
            // do not write into it.
            Trace.Listeners.Add(capture);
            try
            {
                TraceLogFollower follower = new TraceLogFollower { MinimumSeverity = LogSeverity.information };
                // Debug is below the information minimum, so nothing of this message is written.
                follower.Submit(Log.CreateDebug().WithHeader("M0000-03: dropped"), new LogMessageSubmitOptions());
                follower.Submit(Log.CreateWarning().WithHeader("M0000-04: minimal").WithData("body"), new LogMessageSubmitOptions());
                follower.Submit(Log.CreateWarning().WithHeader("M0000-05: extended").WithData("body text"), new LogMessageSubmitOptions { Format = LogPrinterFormat.extended });
            }
            finally
            {
                Trace.Listeners.Remove(capture);
            }
            string text = capture.Text.ToString();
            Assert.DoesNotContain("M0000-03", text);
            Assert.Contains("M0000-04: minimal", text);
            // Default options give the minimal format, which leaves the body out; "\r" is stripped
            // so the check holds under either line ending.
            Assert.DoesNotContain("body\n", text.Replace("\r", ""));
            Assert.Contains("M0000-05: extended", text);
            Assert.Contains("body text", text);
        }

        private static ILogMessage Sample()
        {
            // The body mixes a text part and a binary part so both kinds are checked after a round
            // trip.
            return Log.Create(LogSeverity.security).WithHeader("M0000-06: sample").WithData("text", new LogMessageBinaryContent(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void BinarySerializerReadsBackWhatItWrites()
        {
            ILogMessage message = Sample();
            LogMessageBinarySerializer serializer = new LogMessageBinarySerializer();
            MemoryStream stream = new MemoryStream();
            // The same message written twice must come back as two messages.
            serializer.SerializeToStream(stream, new[] { message, message });
            stream.Position = 0;
            List<ILogMessage> back = serializer.DeserializeFromStream(stream).ToList();

            Assert.Equal(2, back.Count);
            Assert.Equal(message.Header, back[0].Header);
            Assert.Equal(message.Key, back[0].Key);
            Assert.Equal(message.Application, back[0].Application);
            Assert.Equal(LogSeverity.security, back[0].Severity);
            Assert.Equal(message.Sequence, back[0].Sequence);
            // Ticks are compared so any loss of precision or change of Kind in the binary form
            // shows.
            Assert.Equal(message.EventTime.Ticks, back[0].EventTime.Ticks);
            Assert.Equal("text", back[0].Body[0].Content);
            Assert.Equal(new byte[] { 1, 2, 3 }, back[0].Body[1].Content);

            // A message without a header is refused.
            Assert.StartsWith("E4284-04:", Assert.Throws<ApplicationException>(() => serializer.SerializeToStream(new MemoryStream(), new[] { new ArchivedLogMessage { Application = "a" } })).Message);
        }

        [Fact]
        public void XmlSerializerReadsBackWhatItWrites()
        {
            ILogMessage message = Sample();
            string xml = LogMessageXmlSerializer.SerializeToString(message);
            ILogMessage back = LogMessageXmlSerializer.DeserializeFromString(xml).Single();

            Assert.Equal(message.Header, back.Header);
            Assert.Equal(message.Key, back.Key);
            Assert.Equal(LogSeverity.security, back.Severity);
            Assert.Equal(message.Sequence, back.Sequence);
            Assert.Equal(message.EventTime, back.EventTime);
            Assert.Equal("text", back.Body[0].Content);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Body[1].Content);

            StringBuilder chunk = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(chunk))
            {
                // Serialize writes several messages into one chunk, which reads back with the same
                // count.
                LogMessageXmlSerializer.Serialize(writer, new[] { message, message });
            }
            Assert.Equal(2, LogMessageXmlSerializer.DeserializeFromString(chunk.ToString()).Count());
            // An empty chunk inside a chunk is passed over and the messages after it are read.
            Task<int> nested = Task.Run(() => LogMessageXmlSerializer.DeserializeFromString("<trace-chunk xmlns=\"cfs:schema:log:Common.LogMessage:1610\"><trace-chunk/>" + xml + "</trace-chunk>").Count());
            Assert.True(nested.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(1, nested.Result);
            // ToList makes sure the whole sequence is read inside the assertion; a foreign
            // namespace is refused.
            Assert.Throws<ArgumentException>(() => LogMessageXmlSerializer.DeserializeFromString("<trace-chunk xmlns=\"other\"/>").ToList());
        }

        [Fact]
        public void CollectionKeepsTheNewestFirstAndEachMessageOnce()
        {
            LogMessageCollection collection = new LogMessageCollection();
            LogMessage first = Log.CreateDebug().WithHeader("first");
            LogMessage second = Log.CreateDebug().WithHeader("second");
            collection.Insert(first);
            collection.Insert(second);
            // Inserting a message already held moves it to the front and does not add a second
            // copy.
            collection.Insert(first);
            Assert.Equal(new[] { "second", "first" }, collection.Copy(0, 10).Select(m => m.Header));
            // Copy(start, count) takes from the newest end.
            Assert.Equal(new[] { "second" }, collection.Copy(0, 1).Select(m => m.Header));
        }

        [Fact]
        public void TraceStreamsCaptureTheBytesThatPassInBatches()
        {
            MemoryStream inner = new MemoryStream();
            TraceWriteStream write = new TraceWriteStream(inner);
            List<byte[]> raised = new List<byte[]>();
            write.OnCaptureAdded += (sender, e) => raised.Add(e.Capture);
            write.Write(new byte[] { 1, 2 }, 0, 2);
            write.Write(new byte[] { 3 }, 0, 1);
            write.Flush();
            write.Write(new byte[] { 4 }, 0, 1);
            write.Dispose();
            // Writes up to a Flush form one capture; Dispose closes the last one, so {1,2},{3}
            // then {4} give two captures.
            Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4 } }, write.Captures);
            Assert.Equal(write.Captures, raised);
            // The write stream refuses reads.
            Assert.Throws<InvalidOperationException>(() => write.Read(new byte[1], 0, 1));

            TraceReadStream read = new TraceReadStream(new MemoryStream(new byte[] { 5, 6, 7 }));
            byte[] buffer = new byte[8];
            Assert.Equal(3, read.Read(buffer, 0, 8));
            // The second read hits the end of the inner stream and returns 0; Close yields one
            // capture with all bytes read.
            Assert.Equal(0, read.Read(buffer, 0, 8));
            read.Close();
            Assert.Equal(new[] { new byte[] { 5, 6, 7 } }, read.Captures);
        }
    }
}
