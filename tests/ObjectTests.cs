/*
 * Exercises object storage and search against the shared server. The helpers build a fresh tree of
 * counterparties and payments under a new root on each call, so the searches count only that tree.
 * The tests cover filtered, ordered, paged and grouped searches, reading and partially replacing
 * values, moving and deleting subtrees, and keeping the Data and Config sections apart.
 * EnsureTypes must run before Tree, because the payment types are created only once per server.
 */
using Newtonsoft.Json.Linq;
using ZenteRa.Lib;
using ZenteRa.Lib.Query;
using ZenteRa.Lib.Query.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZenteRa.Tests
{
    [Collection("server")]
    public class ObjectTests
    {
        private readonly ServerFixture _server;

        public ObjectTests(ServerFixture server)
        {
            _server = server;
        }

        private uint Insert(uint id_parent, string type, Dictionary<string, object> values, Sections section = Sections.Data)
        {
            return _server.Client.InsertObject(section, id_parent, type, values);
        }

        /// <summary>
        /// Searches ПлатежТест with Level.AllWithoutZero. The tree's payments are only of its
        /// subtypes, and the test expects Level.Zero to find none of them. AddPlace confines the
        /// search to objects under root.
        /// </summary>
        private JObject Payments(uint root, Action<QueryItem> build)
        {
            var query = new QueryItem("ПлатежТест", Level.AllWithoutZero, new string[0]);
            query.AddPlace(root, 1, 2);
            build(query);
            return _server.Client.Search(query, Sections.Data);
        }

        /// <summary>
        /// Под новым корнем: два контрагента, у первого два платежа, у второго один
        /// </summary>
        private uint[] Tree()
        {
            var root = Insert(0, "Контрагент", new Dictionary<string, object> { { "Название", "Корень" } });
            var k1 = Insert(root, "Контрагент", new Dictionary<string, object> { { "Название", "O'Brien" } });
            var k2 = Insert(root, "Контрагент", new Dictionary<string, object> { { "Название", "Рога и копыта" } });
            // Each tuple is parent, type, sum and month. Substring(10) drops the ten letters of
            // "ПлатежТест", so "ПлатежТестПриход" gives the direction "Приход".
            var payments = new[] { (k1, "ПлатежТестПриход", 100d, 1), (k1, "ПлатежТестРасход", 50d, 2), (k2, "ПлатежТестПриход", 300d, 3) }
                .Select(p => Insert(p.Item1, p.Item2, new Dictionary<string, object> { { "СсылкаНаКонтрагента", p.Item1 }, { "СуммаПлатежа", p.Item3 },
                    { "ДатаПлатежа", new DateTime(2026, p.Item4, 10) }, { "НаправлениеПлатежа", p.Item2.Substring(10) } }));

            // The order is root, k1, k2, then the payments: ids[3] (k1, 100), ids[4] (k1, 50) and
            // ids[5] (k2, 300).
            return new[] { root, k1, k2 }.Concat(payments).ToArray();
        }

        private ObjectTests EnsureTypes()
        {
            // The types are created only when ПлатежТест is missing, so repeated calls and other
            // tests reuse them.
            if (!_server.Client.SelectTypes().Any(t => t.Value<string>("name") == "ПлатежТест"))
            {
                var type = _server.Client.InsertType("ПлатежТест", null);
                _server.Client.InsertType("ПлатежТестПриход", type);
                _server.Client.InsertType("ПлатежТестРасход", type);
            }

            return this;
        }

        [Fact]
        public void SearchFiltersOrdersGroupsAndPages()
        {
            var ids = EnsureTypes().Tree();

            var found = Payments(ids[0], q =>
            {
                // A path such as "СсылкаНаКонтрагента/Название" reads a property of the object
                // that the reference points to. The name with an apostrophe also checks that
                // quoting reaches the server intact.
                q.AddProperty("СсылкаНаКонтрагента/Название", "СуммаПлатежа", "СсылкаНаКонтрагента/id_parent");
                q.AddConditionItem(Union.None, "СсылкаНаКонтрагента/Название", Operator.Equal, "O'Brien");
                q.AddConditionItem(Union.And, "СсылкаНаКонтрагента/id_parent", Operator.Equal, ids[0]);
                // The nested collection stands for a parenthesised group: sum > 60 OR month ≥ 3,
                // ANDed with the two conditions above.
                var either = q.AddConditionCollection(Union.And);
                either.AddConditionItem(Union.None, "СуммаПлатежа", Operator.More, 60);
                either.AddConditionItem(Union.Or, "ДатаПлатежа", Operator.MoreOrEqual, new DateTime(2026, 3, 1));
            });

            // Trace: k1's 100 passes through its sum. k1's 50 fails both the sum and the month
            // test. k2's 300 fails the name test. So only ids[3] is left.
            Assert.Equal(ids[3], found.ResultItem(0).Value<uint>("id_object"));
            Assert.Equal("O'Brien", found.ResultItem(0).Value<string>("СсылкаНаКонтрагента/Название"));
            Assert.Equal(ids[0], found.ResultItem(0).Value<uint>("СсылкаНаКонтрагента/id_parent"));
            Assert.Equal(1ul, found.ResultTotalCount());

            var page = Payments(ids[0], q =>
            {
                q.AddProperty("СуммаПлатежа");
                q.AddOrder("СуммаПлатежа", Direction.Desc);
                q.Count = 2;
                // Descending order gives 300, 100, 50. With Count 2, Page 1 holds only 50, so
                // pages count from zero, and ResultTotalCount ignores paging.
                q.Page = 1;
            });

            Assert.Equal(new[] { 50d }, page.ResultItems().Select(i => i.Value<double>("СуммаПлатежа")));
            Assert.Equal(1ul, page.ResultCount());
            Assert.Equal(3ul, page.ResultTotalCount());

            var sums = Payments(ids[0], q =>
            {
                q.AddProperty("НаправлениеПлатежа");
                // Grouping by direction with Sum gives Приход 100 + 300 = 400 and Расход 50.
                q.AddProperty("СуммаПлатежа", Function.Sum);
                q.AddGroup("НаправлениеПлатежа");
                q.AddOrder("НаправлениеПлатежа", Direction.Asc);
            });

            Assert.Equal(new[] { "Приход:400", "Расход:50" }, sums.ResultItems().Select(i => i.Value<string>("НаправлениеПлатежа") + ":" + i.Value<double>("СуммаПлатежа")));
            Assert.Equal(0ul, Payments(ids[0], q => q.Types[0].Level = Level.Zero).ResultTotalCount());
        }

        [Fact]
        public void ValuesAreReadAndReplaced()
        {
            var client = _server.Client;
            var id = Insert(0, "Контрагент", new Dictionary<string, object> { { "Название", "Старое" }, { "СуммаОстатокНаСчете", 10.5 } });

            // Only the given key is replaced; СуммаОстатокНаСчете keeps 10.5.
            client.SetObjectValues(Sections.Data, id, new Dictionary<string, object> { { "Название", "Новое" } });

            Assert.Equal("Новое", client.GetValue<string>(Sections.Data, id, "Название"));
            Assert.Equal(10.5, client.GetValues(Sections.Data, id, new[] { "Название", "СуммаОстатокНаСчете" }).Value<double>("СуммаОстатокНаСчете"));
            // An unknown id raises LibException with this exact text. An unknown type or property
            // raises a plain Exception whose message names it.
            Assert.Equal("Объект с указанным идентификатором не найден!", Assert.Throws<LibException>(() => client.GetValue<string>(Sections.Data, 999999, "Название")).Message);
            Assert.Contains("Нет такого типа", Assert.Throws<Exception>(() => Insert(0, "Нет такого типа", new Dictionary<string, object>())).Message);
            Assert.Contains("НетТакогоСвойства", Assert.Throws<Exception>(() => Insert(0, "Контрагент", new Dictionary<string, object> { { "НетТакогоСвойства", 1 } })).Message);
        }

        [Fact]
        public void DeletedAndMovedObjectsTakeTheirSubtreeAlong()
        {
            var client = _server.Client;
            var ids = EnsureTypes().Tree();
            var other = Insert(0, "Контрагент", new Dictionary<string, object>());

            // Deleting k1 also removes its two payments, and the move takes k2's payment along, so
            // nothing is left under the root.
            client.DeleteObject(Sections.Data, ids[1]);
            client.UpdateObjectParent(Sections.Data, ids[2], other);

            Assert.Equal(0ul, Payments(ids[0], q => { }).ResultTotalCount());
            Assert.Equal(ids[5], Payments(other, q => { }).ResultItem(0).Value<uint>("id_object"));
            Assert.Equal(other, client.GetValues(Sections.Data, ids[2], new string[0]).Value<uint>("id_parent"));
            // Reading a payment of the deleted k1 must fail.
            Assert.Throws<LibException>(() => client.GetValues(Sections.Data, ids[3], new string[0]));

            // A null parent moves k2 to the top level, after which id_parent reads as null and
            // k2's payment is still found under it.
            client.UpdateObjectParent(Sections.Data, ids[2], null);

            Assert.Null(client.GetValues(Sections.Data, ids[2], new string[0]).Value<uint?>("id_parent"));
            Assert.Equal(1ul, Payments(ids[2], q => { }).ResultTotalCount());
        }

        [Fact]
        public void ConfigObjectsStayOutOfDataSearches()
        {
            // The same type and name are stored in Config only, so a Data search must miss it
            // while a Config search finds one.
            Insert(0, "Контрагент", new Dictionary<string, object> { { "Название", "Только в конфигурации" } }, Sections.Config);
            var query = new QueryItem("Контрагент", new[] { "Название" });
            query.AddConditionItem(Union.None, "Название", Operator.Equal, "Только в конфигурации");

            Assert.Equal(0ul, _server.Client.Search(query, Sections.Data).ResultTotalCount());
            Assert.Equal(1ul, _server.Client.Search(query, Sections.Config).ResultTotalCount());
        }
    }
}
