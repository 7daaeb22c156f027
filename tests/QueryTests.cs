/*
 * Checks that a query built in code and run through JSON gives the same SQL, that number parsing
 * and SQL number output hold under different cultures, and that an empty condition collection adds
 * no filter. Each test builds a QueryItem, adds conditions and options, and then asserts on its
 * Sql text.
 */
using Newtonsoft.Json;
using ZenteRa.Lib;
using ZenteRa.Lib.Query;
using ZenteRa.Lib.Query.Enums;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenteRa.Tests
{
    public class QueryTests
    {
        [Fact]
        public void QuerySentAsJsonGivesTheSameSql()
        {
            // The query mixes a top-level And/Or pair with a nested collection, so the JSON round
            // trip must keep both the tree shape and each union.
            var query = new QueryItem("Контрагент", Level.All, new[] { "Название", "СсылкаНаКонтрагента/Название" }) { Section = Sections.Config, Count = 10, Page = 2 };
            query.AddConditionItem(Union.And, "Название", Operator.Equal, "O'Brien");
            query.AddConditionItem(Union.Or, "ДатаПлатежа", Operator.MoreOrEqual, new DateTime(2026, 1, 2, 3, 4, 5));
            var nested = query.AddConditionCollection(Union.And);
            nested.AddConditionItem(Union.None, "СуммаПлатежа", Operator.More, 100);
            nested.AddConditionItem(Union.Or, "id_parent", Operator.IsNull, null);
            query.AddPlace(7, 1, 3);
            query.AddOrder("Название", Direction.Desc);
            query.AddProperty("СуммаПлатежа", Function.Sum);
            query.AddGroup("Название");

            // Serializing again after deserializing must give the same JSON text, so the round
            // trip keeps every property serialized.
            var json = JsonConvert.SerializeObject(query);
            var read = JsonConvert.DeserializeObject<QueryItem>(json);

            Assert.Equal(query.Sql, read.Sql);
            Assert.Equal(json, JsonConvert.SerializeObject(read));
            // The expected fragment pins how the apostrophe is escaped, how the DateTime is
            // written and how the nested group is placed in brackets. The first item's union is
            // not printed inside the group.
            Assert.Contains("AND (`Название`.value = ''O\\\\''Brien'' Or `ДатаПлатежа`.value >= ''2026-01-02 03:04:05'' And (`СуммаПлатежа`.value > 100 Or o.id_parent IS NULL))", read.Sql);
            // The count is 4, two top-level items and two nested ones, so ConditionItemCount
            // counts the items inside nested collections too.
            Assert.Equal(4, read.Conditions.ConditionItemCount());
        }

        [Fact]
        public void NumbersReadAndWriteAlikeInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // InvariantCulture is read-only, so it is cloned before its decimal separator is
            // changed.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            var query = new QueryItem("Контрагент", new[] { "СуммаПлатежа" });
            query.AddConditionItem(Union.None, "СуммаПлатежа", Operator.More, 100.5);

            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Equal(1.5, "1.5".To<double>());

                CultureInfo.CurrentCulture = comma;
                // To<double> parses with the current culture: "1,5" reads as 1.5 only while the
                // comma culture is set.
                Assert.Equal(1.5, "1,5".To<double>());
                // Sql writes 100.5 with a dot even while the current culture uses a comma.
                Assert.Contains("(`СуммаПлатежа`.value > 100.5)", query.Sql);
            }
            finally
            {
                // CurrentCulture applies to the whole thread, so it is restored even when an
                // assertion fails, leaving later tests unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void QueryWithoutConditionsHasNoFilter()
        {
            var query = new QueryItem("Контрагент", new[] { "Название" });
            query.AddConditionCollection(Union.None);

            var where = query.Sql.Substring(query.Sql.IndexOf("WHERE true"));

            // Exactly one "AND " follows "WHERE true", so the empty collection adds no empty group
            // of its own.
            Assert.Single(Regex.Matches(where, "AND "));
        }
    }
}
