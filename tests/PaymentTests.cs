/*
 * Checks the payment helpers of the client, plus a WebDataClient and a BaseDataService that take
 * their connection from appSettings. Counterparty maps result keys to its properties through the
 * Property attributes. CounterpartyService queries Контрагент objects and returns them as
 * Counterparty instances.
 */
using Newtonsoft.Json.Linq;
using ZenteRa.Lib;
using ZenteRa.Lib.Client;
using ZenteRa.Lib.Client.Payment;
using ZenteRa.Lib.Model;
using ZenteRa.Lib.Model.Attributes;
using ZenteRa.Lib.Query.Enums;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Xunit;

namespace ZenteRa.Tests
{
    public class Counterparty
    {
        [Property(Name = "id_object")]
        public uint Id { get; set; }

        [Property(Name = "Название")]
        public string Name { get; set; }
    }

    public class CounterpartyService : BaseDataService
    {
        public IList<Counterparty> List()
        {
            return GetList<Counterparty>(CreateQueryItem<Counterparty>("Контрагент", Level.Zero));
        }

        public Counterparty One(uint id)
        {
            var query = CreateQueryItem<Counterparty>("Контрагент", Level.Zero);
            // Filters on id_object so that GetInstance has one object to return; the test expects
            // its Name.
            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id);
            return GetInstance<Counterparty>(query);
        }
    }

    [Collection("server")]
    public class PaymentTests
    {
        private readonly ServerFixture _server;
        private readonly BaseDataClient _client;

        public PaymentTests(ServerFixture server)
        {
            _server = server;
            _client = server.Client;
        }

        private uint Counterparty(string name)
        {
            return _client.InsertObject(Sections.Data, 0, "Контрагент", new Dictionary<string, object> { { "Название", name } });
        }

        private JObject Record(uint id_object)
        {
            // Reads the fields the payment helpers fill, together with type and id_parent, which
            // come back with every object.
            return _client.GetValues(Sections.Data, id_object, new[] { "СуммаНдс", "СпособОплаты", "НаправлениеПлатежа", "СуммаОстатокНаСчете", "СсылкаНаКонтрагента", "ДатаСоздания" });
        }

        [Fact]
        public void PaymentTakesItsTypeAndVat()
        {
            var client = Counterparty("Плательщик");
            var cash = Record(_client.AddPayment(TransferDirection.Input, client, 0, "Выручка", DateTime.Today, 1200, PaymentMethod.Cash, RateOfNDS.НДС20, "Наличными"));
            var bank = Record(_client.AddPayment(TransferDirection.Output, client, 0, null, DateTime.Today, 1200, PaymentMethod.Bank, RateOfNDS.НДС20_120, null));
            var inner = Record(_client.AddPayment(TransferDirection.Input, client, 0, null, DateTime.Today, 10, PaymentMethod.Inner, RateOfNDS.БезНДС, null));

            // Cash with Input gives ПриходныйКассовыйОрдер, and Bank with Output gives
            // ПлатежноеПоручениеИсходящее. The expected СуммаНдс values are 240 = 1200 × 0.2 for
            // НДС20 and 200 = 1200 × 20 / 120 for НДС20_120.
            Assert.Equal(("ПриходныйКассовыйОрдер", 240d, "Наличные", "Приход"), (cash.Value<string>("type"), cash.Value<double>("СуммаНдс"), cash.Value<string>("СпособОплаты"), cash.Value<string>("НаправлениеПлатежа")));
            Assert.Equal(("ПлатежноеПоручениеИсходящее", 200d, "Расход"), (bank.Value<string>("type"), bank.Value<double>("СуммаНдс"), bank.Value<string>("НаправлениеПлатежа")));
            // The Inner method gives ОперацияБухгалтерскийИНалоговыйУчет and leaves СпособОплаты
            // empty.
            Assert.Equal(("ОперацияБухгалтерскийИНалоговыйУчет", null), (inner.Value<string>("type"), inner.Value<string>("СпособОплаты")));
            Assert.Equal(client, cash.Value<uint>("id_parent"));
        }

        [Fact]
        public void InnerTransferWritesTheBalanceBack()
        {
            // The property is created only once per server, so the test can run more than once.
            if (!_client.SelectProperties().Any(p => p.Value<string>("name") == "СчетОсновной"))
                _client.InsertProperty("СчетОсновной", "System.Double");
            var client = Counterparty("Держатель счета");
            _client.SetObjectValue(Sections.Data, client, "СчетОсновной", 1000);

            // An Output of 250 from a balance of 1000 leaves 750. That value is written back to
            // the counterparty and stored as the record's СуммаОстатокНаСчете.
            var record = Record(_client.AddInnerTransfer("СчетОсновной", TransferDirection.Output, client, 0, 0, null, DateTime.Today, 250, PaymentMethod.Inner, "Списание", null));

            Assert.Equal(750, _client.GetValue<double>(Sections.Data, client, "СчетОсновной"));
            Assert.Equal(("ВнутреннийПеревод", 750d, "Внутренний перевод", client), (record.Value<string>("type"), record.Value<double>("СуммаОстатокНаСчете"), record.Value<string>("СпособОплаты"), record.Value<uint>("id_parent")));
            // An empty account name with counterparty 0 returns 0 and records nothing. The same
            // call with a real counterparty throws and leaves the balance at 750.
            Assert.Equal(0u, _client.AddInnerTransfer("", TransferDirection.Input, 0, 0, 0, null, DateTime.Today, 1, PaymentMethod.Inner, null, null));
            Assert.Throws<Exception>(() => _client.AddInnerTransfer("", TransferDirection.Input, client, 0, 0, null, DateTime.Today, 1, PaymentMethod.Inner, null, null));
            Assert.Equal(750, _client.GetValue<double>(Sections.Data, client, "СчетОсновной"));
        }

        [Fact]
        public void InsertStampsCreationDateInDataOnly()
        {
            var given = new DateTime(2020, 5, 6, 7, 8, 9);
            var stamped = _client.InsertObject(Sections.Data, 0, "Контрагент", new Dictionary<string, object>());
            var kept = _client.InsertObject(Sections.Data, 0, "Контрагент", new Dictionary<string, object> { { "ДатаСоздания", given } });
            var config = _client.InsertObject(Sections.Config, 0, "Контрагент", new Dictionary<string, object>());

            // Without a given ДатаСоздания, a Data insert stamps the current time, a given value
            // is kept as is, and a Config insert gets none.
            Assert.True((DateTime.Now - _client.GetValue<DateTime>(Sections.Data, stamped, "ДатаСоздания")).Duration() < TimeSpan.FromMinutes(1));
            Assert.Equal(given, _client.GetValue<DateTime>(Sections.Data, kept, "ДатаСоздания"));
            Assert.Null(_client.GetValue<DateTime?>(Sections.Config, config, "ДатаСоздания"));
        }

        [Fact]
        public void WebDataClientAndServiceWorkFromAppSettings()
        {
            _client.InsertUser("web", "web", Permissions.ReadWriteDelete, Permissions.Read, null);
            // Sets the local zone to Etc/GMT-3, and ClearCachedData makes TimeZoneInfo read it
            // again. Both are restored at the end of the test.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
            TimeZoneInfo.ClearCachedData();
            // AppSettings is changed in memory so that the parameterless WebDataClient and the
            // service pick up these values.
            ConfigurationManager.AppSettings["server"] = _server.Server;
            ConfigurationManager.AppSettings["domain"] = _server.Domain;
            ConfigurationManager.AppSettings["login"] = "web";
            ConfigurationManager.AppSettings["password"] = "web";

            uint id;
            using (var web = new WebDataClient())
                id = web.InsertObject(0, "Контрагент", new Dictionary<string, object> { { "Название", "Из настроек" } });
            _client.UpdateUser("web", "web", "changed", Permissions.ReadWriteDelete, Permissions.Read, null);

            using (IWebDataClient web = new WebDataClient())
                Assert.Equal("Из настроек", web.GetValue<string>(id, "Название"));

            var service = new CounterpartyService();

            // The service sees the object created through the first client, with its name mapped
            // into Name.
            Assert.Contains(service.List(), c => c.Id == id && c.Name == "Из настроек");
            Assert.Equal("Из настроек", service.One(id).Name);
            // Constructing with an unknown login throws, so the constructor signs in at once.
            Assert.Throws<Exception>(() => new WebDataClient(_server.Server, _server.Domain, "nobody", "nobody"));
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
