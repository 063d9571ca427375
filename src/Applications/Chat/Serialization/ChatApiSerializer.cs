using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Common;

namespace Applications.Chat.Serialization
{
    /// <summary>
    /// Implements type-name serialization for {CHAT operation command} requests.
    /// </summary>
    public class ChatApiSerializer
    {
        /// <summary>
        /// One binder instance is shared by every serializer instance.
        /// </summary>
        static readonly Lazy<ISerializationBinder> _binder = new Lazy<ISerializationBinder>(
            () => { return new ChatSerializationBinder(); }
        );

        /// <summary>
        /// Returns the settings for the {CHAT command} supplementary data.
        /// </summary>

        public JsonSerializerSettings Settings { get; private set; }

        /// <summary>
        /// Returns the binder for the {NFX type} bindings.
        /// </summary>

        protected ISerializationBinder Binder
        {
            get { return _binder.Value; }
        }

        /// <summary>
        /// Creates a new instance of the serialized.
        /// </summary>

        public ChatApiSerializer()
        {
            this.Settings = new JsonSerializerSettings();
            this.Settings.SerializationBinder = this.Binder;
            this.Settings.Formatting = Formatting.Indented;
            // Every object is written with a $type name, and on read the binder resolves only
            // types from the interface type set.
            this.Settings.TypeNameHandling = TypeNameHandling.Objects;
            // Null properties are left out of the written JSON entirely.
            this.Settings.NullValueHandling = NullValueHandling.Ignore;
        }

        public object Deserialize(string argument)
        {
            return JsonConvert.DeserializeObject(argument, this.Settings);
        }

        public string Serialize(object argument)
        {
            // Task arguments are rejected; callers must await them and pass the outcome.
            if (argument is System.Threading.Tasks.Task)
            {
                throw new ArgumentException("E5188-11: must not serialize a [Task].");
            }

            return JsonConvert.SerializeObject(argument, this.Settings);
        }

        public void Serialize(object value, Stream s, bool leaveopen = false)
        {
            // UTF-8 without a byte-order mark, written through a 16 KB buffer.
            var utf8 = new System.Text.UTF8Encoding(false);

            // With leaveopen false, disposing the writer also closes the caller's stream.
            using (StreamWriter swtr = new StreamWriter(s, utf8, 16 * 1024, leaveopen))
            {
                using (var wtr = new JsonTextWriter(swtr))
                {
                    // Establish the custom settings for this transaction:
                    var jser = CreateSerializer();

                    jser.Serialize(wtr, value);

                    wtr.Flush();
                }
            }
        }

        public object Deserialize(Stream s)
        {
            // The reader is created without leaveOpen, so the input stream is always closed once
            // reading ends.
            using (StreamReader srdr = new StreamReader(s))
            {
                using (var rdr = new JsonTextReader(srdr))
                {
                    // Establish the custom settings for this transaction:
                    var jser = CreateSerializer();

                    return jser.Deserialize(rdr);
                }
            }
        }

        private JsonSerializer CreateSerializer()
        {
            return JsonSerializer.Create(this.Settings);
        }
    }
}
