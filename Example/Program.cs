/*
 * Creates a Контрагент object at the root, records a bank payment of 1200 under it with
 * AddPayment, then searches the objects placed beneath it and prints each one's type, СуммаПлатежа
 * and СуммаНдс. The client is disposed when the block ends.
 */
using ZenteRa.Lib;
using ZenteRa.Lib.Client;
using ZenteRa.Lib.Client.Payment;
using ZenteRa.Lib.Query;
using System;
using System.Collections.Generic;

namespace ZenteRa.Example
{
    public static class Program
    {
        public static void Main()
        {
            // The parameterless constructor takes server, domain, login and password from
            // appSettings, as the settings test in PaymentTests shows.
            using (var client = new WebDataClient())
            {
                var clientId = client.InsertObject(0, "Контрагент", new Dictionary<string, object> { { "Название", "ООО Ромашка" } });

                client.AddPayment(TransferDirection.Input, clientId, 0, "Оплата от покупателя", DateTime.Today, 1200, PaymentMethod.Bank, RateOfNDS.НДС20, "Оплата по счету № 1");

                var query = new QueryItem();
                // AddPlace limits the search to objects under the new counterparty, which is where
                // AddPayment puts the payment: the payment tests expect its id_parent to be the
                // counterparty.
                query.AddPlace(clientId);
                query.AddProperty("СуммаПлатежа", "СуммаНдс");

                foreach (var payment in client.Search(query).ResultItems())
                    Console.WriteLine("{0}: сумма {1}, НДС {2}", payment.Value<string>("type"), payment.Value<double>("СуммаПлатежа"), payment.Value<double>("СуммаНдс"));
            }
        }
    }
}
