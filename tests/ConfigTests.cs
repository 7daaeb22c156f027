/*
 * Checks the configuration actions through the shared server fixture's client: type hashes that
 * follow the type hierarchy, renaming properties and rejecting unsupported kinds, and field
 * settings on a type. The "server" collection makes these tests share one ServerFixture and keeps
 * them from running in parallel with the other classes in it.
 */
using ZenteRa.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZenteRa.Tests
{
    [Collection("server")]
    public class ConfigTests
    {
        private readonly ServerFixture _server;

        public ConfigTests(ServerFixture server)
        {
            _server = server;
        }

        private string Hash(uint id_type)
        {
            // Single throws if the id is absent from SelectTypes, so the helper also asserts that
            // the type exists.
            return _server.Client.SelectTypes().Single(t => t.Value<uint>("id_type") == id_type).Value<string>("hash");
        }

        [Fact]
        public void MovedTypeTakesItsSubtypesAlong()
        {
            var client = _server.Client;
            var a = client.InsertType("ТипА", null);
            var b = client.InsertType("ТипБ", a);
            var c = client.InsertType("ТипВ", b);
            var d = client.InsertType("ТипГ", null);

            // A root type's hash is five letters or digits, and a child's hash starts with its
            // parent's hash.
            Assert.Matches("^[A-Za-z0-9]{5}$", Hash(a));
            Assert.Equal(Hash(a), Hash(b).Substring(0, 5));

            client.UpdateType(b, "ТипБ2", d);

            // After the move, b's hash is d's hash followed by b's own five characters, and c's
            // hash starts with b's new ten. For example, with a "abcde", b "abcdefghij" and d
            // "vwxyz", b becomes "vwxyzfghij" and c begins with it.
            Assert.Equal(Hash(d) + Hash(b).Substring(5), Hash(b));
            Assert.Equal(Hash(b), Hash(c).Substring(0, 10));
            Assert.Equal("ТипБ2", client.SelectTypes().Single(t => t.Value<uint>("id_type") == b).Value<string>("name"));
        }

        [Fact]
        public void PropertyTakesTheTableOfItsKind()
        {
            var client = _server.Client;
            var id = client.InsertProperty("Вес", "System.Double");

            client.UpdateProperty(id, "ВесНетто");

            Assert.Contains(client.SelectProperties(), p => p.Value<uint>("id_property") == id && p.Value<string>("name") == "ВесНетто" && p.Value<string>("dotnet_type") == "System.Double");
            // An unsupported kind is rejected, and the message has to name it.
            Assert.Contains("System.Object", Assert.Throws<Exception>(() => client.InsertProperty("Нечто", "System.Object")).Message);

            client.DeleteProperty(id);

            Assert.DoesNotContain(client.SelectProperties(), p => p.Value<uint>("id_property") == id);
        }

        [Fact]
        public void FieldSetTwiceIsListedOnceAndGoesWithItsType()
        {
            var client = _server.Client;
            var type = client.InsertType("ТипСПолем", null);
            var property = client.InsertProperty("Код", "System.UInt32");

            client.SetField(type, property, false, null, null);
            // The second call replaces the first setting rather than adding one, so only one field
            // remains and it carries true, 5 and "К-{0}".
            client.SetField(type, property, true, 5, "К-{0}");
            var fields = client.SelectFields().Where(f => f.Value<uint>("id_type") == type).ToList();

            Assert.Single(fields);
            Assert.True(fields[0].Value<bool>("is_readonly"));
            Assert.Equal(5u, fields[0].Value<uint>("autoincrement_last_value"));
            Assert.Equal("К-{0}", fields[0].Value<string>("default_value_template"));

            var id_object = client.InsertObject(Sections.Config, 0, "ТипСПолем", new Dictionary<string, object>());

            // A Config object of the new type lists exactly the property given a field.
            Assert.Equal(new[] { property }, client.SelectObjectFields(Sections.Config, id_object));

            // Deleting the type also removes its fields.
            client.DeleteType(type);

            Assert.DoesNotContain(client.SelectFields(), f => f.Value<uint>("id_type") == type);
        }
    }
}
