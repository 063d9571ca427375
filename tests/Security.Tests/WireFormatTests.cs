using System.Text;
using Applications.Chat.Configuration;
using Applications.Chat.Data;
using Applications.Chat.Data.URIs;
using Applications.Chat.Serialization;
using CFS.Commands.Database;
using CFS.Commands.Database.Parameters;
using CFS.Database;
using Common;
using DORLERIA.Publications.Data;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Round trips of commands and results through the chat API serializer, which writes a "$type"
    /// property and accepts only types in its interface type set.
    /// </summary>
    public class WireFormatTests
    {
        /// <summary>
        /// Returns the deserialized object and hands back the JSON text. ToArray copies the bytes,
        /// so the reader starts at position 0 without rewinding output.
        /// </summary>
        private static object RoundTrip(ChatApiSerializer serializer, object value, out string json)
        {
            var output = new MemoryStream();
            serializer.Serialize(value, output, true);
            json = Encoding.UTF8.GetString(output.ToArray());
            return serializer.Deserialize(new MemoryStream(output.ToArray()));
        }

        [Fact]
        public void ACommandAndAResultOfSeveralItemTypesComeBackEqual()
        {
            var serializer = new ChatApiSerializer();
            // Covers pagination with every field set, plus one filter added through WithFiltering.
            var command = new ChatReadCommand
            {
                Action = "listing",
                LogicalPath = "/shared/x",
                Pagination = new RecordSetPaginationParameters { Skip = 10, Top = 5, SortingKey = "DisplayName", SortDescending = true },
            }.WithFiltering("ServiceKind", "wallet");
            // The result mixes a list typed as object, URIs, access control, services and a
            // combined flags value. Each of these must keep its concrete type across the round
            // trip.
            var result = new ContactCollection
            {
                Records = new List<ContactRecord>
                {
                    new ContactRecord
                    {
                        UPN = "alice/ABC",
                        DisplayName = "Alice",
                        HasPrivateKey = true,
                        Actions = new List<object> { new ActionCommandIDList { SList = "ItemView - ContactAdd" } },
                        AccessControl = new AccessControlCollection().WithReader("public").WithParticipant("bob", "write"),
                        Repositories = new UriCollection().WithURI("http://127.0.0.1:8090/"),
                        Services = new ServiceCollection { Entries = new List<ServiceDescriptor> { new ServiceDescriptor { ServiceKind = "wallet" } } },
                        Certificates = new CertificateList().WithCertificate(new CertificateStatus
                        {
                            KeySize = 3072,
                            Disposition = CertificateDisposition.TrustedName | CertificateDisposition.EndUser,
                        }),
                    },
                },
            };

            foreach (object original in new object[] { command, result })
            {
                object back = RoundTrip(serializer, original, out string json);
                // Whitespace is stripped so the check does not depend on indentation. "$type" must
                // be the first property and must carry the full type name.
                Assert.StartsWith("{\"$type\":\"" + original.GetType().FullName + "\"", json.Replace(" ", "").Replace("\n", "").Replace("\r", ""));
                Assert.IsType(original.GetType(), back);
                // Serializing the deserialized object again must give identical text. Any member
                // lost or changed on the way shows up as a difference.
                RoundTrip(serializer, back, out string again);
                Assert.Equal(json, again);
            }
            var contact = ((ContactCollection)RoundTrip(serializer, result, out _)).Records[0];
            // A repository URI comes back as RepositoryUri, not as a plain string.
            Assert.IsType<RepositoryUri>(contact.Repositories.Items[0]);
            // An element of a List<object> keeps its type through its own "$type".
            Assert.IsType<ActionCommandIDList>(contact.Actions[0]);
            // The value given to WithFiltering ends up as the Condition of the first filter.
            Assert.Equal("wallet", ((ChatReadCommand)RoundTrip(serializer, command, out _)).Filtering.Filters[0].Condition);
        }

        [Fact]
        public void ATypeOutsideTheInterfaceTypeSetIsRefused()
        {
            var serializer = new ChatApiSerializer();
            // The serializer refuses the type, and the error code is carried on the inner
            // exception.
            var root = Assert.Throws<JsonSerializationException>(() => serializer.Deserialize("{\"$type\":\"System.IO.FileInfo\"}"));
            Assert.Contains("E4066-08", root.InnerException.Message);
            // A program type left out of the list is refused too, also where a listed type holds it.
            var nested = Assert.Throws<JsonSerializationException>(() => serializer.Deserialize(
                "{\"$type\":\"Applications.Chat.Data.ChatReadCommand\",\"Pagination\":{\"$type\":\"CFS.Commands.CommandResult\"}}"));
            Assert.Contains("E4066-08", nested.InnerException.Message);
        }

        [Fact]
        public void TheDescriptorOfContactCollectionGivesContactRecordColumns()
        {
            // The type is looked up by its short name within the interface type set.
            Type type = "ContactCollection".Resolve(new CHAT_InterfaceTypeSet().GetTypes());
            RecordSetDescriptor descriptor = RecordSetDescriptorFactory.GetDescriptor(type);
            // A collection type describes the columns of its record class.
            Assert.Equal(typeof(ContactRecord).FullName, descriptor.RecordType);
            // The inherited publication columns come first, each class's in declaration order.
            Assert.Equal(
                "Actions CollectionURI Kind SubjectURI WorkspaceURI CommonName DisplayName Description Keywords KeywordInfos "
                + "LogoURI IconRID MainContentURI PublicationIdentifier PublicationContentKey RevenueAccountURI Author "
                + "PublicationTime ContentKey20 EnableComments AccessControl Repositories Services Publishers "
                + "UPN FirstName LastName EmailAddress PhoneNumber StreetAddress PostalCode Locality CountryCode AvatarURI "
                + "HasPrivateKey KeyIdentifier IsTrustedName IsInContacts IsBuiltInGroup IsManifestAvailable Certificates",
                string.Join(" ", descriptor.Columns.Select(c => c.Name)));
            // The Actions column has its own renderer, a fixed width and a negative cell offset.
            var actions = descriptor.Columns[0];
            Assert.Equal(("actions", true, "header", "20px", -100), (actions.Renderer, actions.IsVisible, actions.HeaderStyle, actions.Width, actions.CellOffset));
            var certificates = descriptor.Columns.Last();
            Assert.Equal(("certificate-list", true, "7cm"), (certificates.Renderer, certificates.IsVisible, certificates.Width));

            // A type that is no record source gives its own columns; positional arguments map as
            // the named ones do, and members without the attribute give none.
            var session = RecordSetDescriptorFactory.GetDescriptor(typeof(SessionStatusResult));
            // Neither DisplayName nor Indications yields a column for this type.
            Assert.DoesNotContain(session.Columns, c => c.Name == "DisplayName" || c.Name == "Indications");
            var first = session.Columns[0];
            // Here the first column gets these values from positional attribute arguments.
            Assert.Equal(("Actions", "header", "20px", -100), (first.Name, first.HeaderStyle, first.Width, first.CellOffset));
        }
    }
}
