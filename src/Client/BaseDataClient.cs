/*
 * Builds payment and internal-transfer records as property dictionaries and stores them in the
 * Data section through the ApiManager base. InsertObject is overridden so that every Data-section
 * insert gets a creation timestamp unless the caller supplied one, and both Add methods insert
 * through it. AddInnerTransfer first reads the client's account balance, adds or subtracts the sum
 * and writes it back, then inserts a transfer record that carries the new balance. AddPayment
 * picks a document type from the payment method and direction, and it computes the VAT amount with
 * Helper.CalculateNDS. The shorter overloads pass zero for companyId and null for user.
 */
using ZenteRa.Lib.Client.Payment;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ZenteRa.Lib.Client
{
    /// <summary>
    /// Класс клиента для работы с базой данных ZenteRa
    /// </summary>
    public class BaseDataClient : ApiManager
    {

        /// <summary>
        /// Текущий клиент
        /// </summary>
        public static BaseDataClient Current { get; set; }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="server">Сервер доступа к API конфигурации</param>
        /// <param name="token">JWT-токен аутентификации</param>
        public BaseDataClient(string server, string token) : base(server, token) { }

        /// <summary>
        /// Информация о конфигурации
        /// </summary>
        public override string Info => "Конфигурация Базовая (По умолчанию)";

        /// <summary>
        /// Добавление объекта и типа в базу данных
        /// </summary>
        /// <param name="section">Идентификатор данных</param>
        /// <param name="id_parent">Идентификатор родительского объекта</param>
        /// <param name="type">Тип объекта (комма-разделённые)</param>
        /// <param name="values">Наименования и значения свойств объекта</param>
        /// <returns></returns>
        public override uint InsertObject(Sections section, uint id_parent, string type, Dictionary<string, dynamic> values)
        {
            // Only Data-section inserts are stamped. The caller's dictionary is changed in place,
            // so it holds ДатаСоздания after the call. A key the caller already set is left as
            // given, which also avoids the duplicate-key exception that Add would throw.
            if ((section == Sections.Data) && (!values.ContainsKey("ДатаСоздания")))
                values.Add("ДатаСоздания", DateTime.Now);
            // Config-section inserts and both Add methods below all end in this base call, whose
            // return value is passed back unchanged.
            return base.InsertObject(section, id_parent, type, values);
        }

        /// <summary>
        /// Добавление внутреннего перевода между кошельками
        /// </summary>
        /// <param name="accountName">Наименование счета</param>
        /// <param name="transferDirection">Направление перевода</param>
        /// <param name="companyId">Идентификатор объекта организации</param>
        /// <param name="clientId">Идентификатор объекта клиента</param>
        /// <param name="orderId">Идентификатор объекта договора\контракта</param>
        /// <param name="paymentId">Идентификатор объекта связанного платежа</param>
        /// <param name="article">Наименование статьи движения денежных средств</param>
        /// <param name="transferDate">Дата и время перевода</param>
        /// <param name="sum">Сумма</param>
        /// <param name="paymentMethod">Способ оплаты</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="documentType">Тип документа</param>
        /// <param name="user">Наименование объекта\учетной записи пользователя</param>
        /// <returns>Идентификатор созданного объекта "ВнутреннийПеревод"</returns>
        public virtual uint AddInnerTransfer(string accountName, TransferDirection transferDirection, uint companyId, uint clientId, uint orderId, uint paymentId, string article, DateTime transferDate, double sum, PaymentMethod paymentMethod, string comment, string documentType, string user)
        {
            // A zero clientId returns 0 at once, before any balance is read or written and before
            // any record is inserted, so a result of 0 means nothing was created.
            if (clientId == 0) return 0;
            // This check runs after the clientId test, so an empty account name with clientId 0
            // returns 0 instead of throwing.
            if (string.IsNullOrEmpty(accountName))
                throw new Exception("Название счета не может быть пустым.");

            // A date on today's calendar day takes the current time of day, while any other day
            // keeps the time it was given. For example, today at 00:00 with the clock at 14:05
            // becomes today at 14:05.
            if (transferDate.Date == DateTime.Today) transferDate = transferDate.Date.Add(DateTime.Now.TimeOfDay);

            // The new balance is the stored value of the property named by accountName on the
            // client object, plus sum for Input or minus sum for Output. For example, a balance of
            // 1000 with an Output of 250 gives 750.
            double sumRemain = GetValue<double>(Sections.Data, clientId, accountName) + (transferDirection == TransferDirection.Input ? sum : -sum);
            // accountName is non-empty here because of the throw above, so the balance is always
            // written back before the record is inserted. If the insert then fails, the account
            // already holds the new balance.
            if (!string.IsNullOrEmpty(accountName))
                SetObjectValue(Sections.Data, clientId, accountName, sumRemain);

            // Without an order, the client becomes both the contract reference and the parent of
            // the new record.
            if (orderId == 0)
                orderId = clientId;

            // Each key is a property name on the stored object. Every key is added at most once on
            // any path, since Dictionary.Add throws on a duplicate.
            Dictionary<string, dynamic> values = new Dictionary<string, dynamic>();
            if (!string.IsNullOrEmpty(accountName))
                values.Add("НазваниеСчета", accountName);
            // A zero companyId or paymentId means none, so those keys are left out rather than
            // stored as 0.
            if (companyId > 0)
                values.Add("СсылкаНаОрганизацию", companyId);
            // Internal transfers are always recorded with the paid status.
            values.Add("СтатусПлатежа", "Оплачен");
            values.Add("ДатаПлатежа", transferDate);
            values.Add("СсылкаНаКонтрагента", clientId);
            values.Add("СсылкаНаДоговор", orderId);
            if (paymentId > 0) values.Add("СсылкаНаПлатеж", paymentId);
            if (!string.IsNullOrEmpty(article))
                values.Add("СтатьяДвиженияДенежныхСредств", article);
            values.Add("Название", comment);
            values.Add("СуммаПлатежа", sum);
            // Direction decides whether СуммаПриход or СуммаРасход receives the sum; СуммаПлатежа
            // above holds it in both cases.
            switch (transferDirection)
            {
                case TransferDirection.Input:
                    values.Add("СуммаПриход", sum);
                    values.Add("НаправлениеПлатежа", "Приход");
                    break;
                case TransferDirection.Output:
                    values.Add("СуммаРасход", sum);
                    values.Add("НаправлениеПлатежа", "Расход");
                    break;
            }
            // Each method maps to its label. Inner, and any value not listed, falls to the default
            // internal-transfer label, so СпособОплаты is always set here.
            switch (paymentMethod)
            {
                case PaymentMethod.Cash:
                    values.Add("СпособОплаты", "Наличные");
                    break;
                case PaymentMethod.Bank:
                    values.Add("СпособОплаты", "Безналичный перевод");
                    break;
                case PaymentMethod.Crypto:
                    values.Add("СпособОплаты", "Криптовалюта");
                    break;
                case PaymentMethod.eWallet:
                    values.Add("СпособОплаты", "Электронный кошелек");
                    break;
                default:
                    values.Add("СпособОплаты", "Внутренний перевод");
                    break;
            }
            // This is the balance after this transfer, the same value just written to the client
            // object.
            values.Add("СуммаОстатокНаСчете", sumRemain);
            // An empty or null documentType falls back to ВнутреннийПеревод, which then becomes
            // the type passed to InsertObject.
            if (string.IsNullOrEmpty(documentType))
                documentType = "ВнутреннийПеревод";
            // The editor key is set only for a non-empty user, so the short overload, which passes
            // null, never sets it.
            if (!string.IsNullOrEmpty(user)) values.Add("РедакторОбъекта", user);
            // The insert goes through the override above, so ДатаСоздания is added. The record
            // becomes a child of orderId, which is the client when no order was given.
            return InsertObject(Sections.Data, orderId, documentType, values);
        }

        /// <summary>
        /// Добавление внутреннего перевода между кошельками
        /// </summary>
        /// <param name="accountName">Наименование счета</param>
        /// <param name="transferDirection">Направление перевода</param>
        /// <param name="clientId">Идентификатор объекта клиента</param>
        /// <param name="orderId">Идентификатор объекта договора\контракта</param>
        /// <param name="paymentId">Идентификатор объекта связанного платежа</param>
        /// <param name="article">Наименование статьи движения денежных средств</param>
        /// <param name="transferDate">Дата и время перевода</param>
        /// <param name="sum">Сумма</param>
        /// <param name="paymentMethod">Способ оплаты</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="documentType">Тип документа</param>
        /// <returns>Идентификатор созданного объекта "ВнутреннийПеревод"</returns>
        public virtual uint AddInnerTransfer(string accountName, TransferDirection transferDirection, uint clientId, uint orderId, uint paymentId, string article, DateTime transferDate, double sum, PaymentMethod paymentMethod, string comment, string documentType)
            => AddInnerTransfer(accountName, transferDirection, 0, clientId, orderId, paymentId, article, transferDate, sum, paymentMethod, comment, documentType, null);

        /// <summary>
        /// Добавление оплаты от клиента\поставщикам
        /// </summary>
        /// <param name="transferDirection">Направление перевода</param>
        /// <param name="companyId">Идентификатор объекта организации</param>
        /// <param name="clientId">Идентификатор объекта клиента</param>
        /// <param name="orderId">Идентификатор объекта договора\контракта</param>
        /// <param name="article">Наименование статьи движения денежных средств</param>
        /// <param name="paymentDate">Дата и время платежа</param>
        /// <param name="sum">Сумма</param>
        /// <param name="paymentMethod">Способ оплаты</param>
        /// <param name="NDS">Ставка НДС</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="user">Наименование объекта\учетной записи пользователя</param>
        /// <returns>Идентификатор созданного объекта "Платеж"</returns>
        public virtual uint AddPayment(TransferDirection transferDirection, uint companyId, uint clientId, uint orderId, string article, DateTime paymentDate, double sum, PaymentMethod paymentMethod, RateOfNDS NDS, string comment, string user)
        {
            // Today's date gets the current time of day here as well, the same rule
            // AddInnerTransfer uses.
            if (paymentDate.Date == DateTime.Today) paymentDate = paymentDate.Date.Add(DateTime.Now.TimeOfDay);

            // This default type stays in place for PaymentMethod.Inner or any value not listed
            // below. That case also adds no СпособОплаты key, because the switch has no default
            // branch.
            string type = "ОперацияБухгалтерскийИНалоговыйУчет";
            Dictionary<string, dynamic> values = new Dictionary<string, dynamic>();
            switch (paymentMethod)
            {
                case PaymentMethod.Cash:
                    // For cash and bank payments, the direction picks the incoming or outgoing
                    // document type.
                    switch (transferDirection)
                    {
                        case TransferDirection.Input:
                            type = "ПриходныйКассовыйОрдер";
                            break;
                        case TransferDirection.Output:
                            type = "РасходныйКассовыйОрдер";
                            break;
                    }
                    values.Add("СпособОплаты", "Наличные");
                    break;

                case PaymentMethod.Bank:
                    switch (transferDirection)
                    {
                        case TransferDirection.Input:
                            type = "ПлатежноеПоручениеВходящее";
                            break;
                        case TransferDirection.Output:
                            type = "ПлатежноеПоручениеИсходящее";
                            break;
                    }
                    values.Add("СпособОплаты", "Безналичный перевод");
                    break;

                // Crypto and e-wallet payments share one type for both directions; only the
                // СпособОплаты label tells them apart.
                case PaymentMethod.Crypto:
                    type = "ЦифровойПлатеж";
                    values.Add("СпособОплаты", "Криптовалюта");
                    break;

                case PaymentMethod.eWallet:
                    type = "ЦифровойПлатеж";
                    values.Add("СпособОплаты", "Электронный кошелек");
                    break;
            }
            if (companyId > 0) values.Add("СсылкаНаОрганизацию", companyId);
            values.Add("СсылкаНаКонтрагента", clientId);
            values.Add("СсылкаНаДоговор", orderId);
            values.Add("ДатаПлатежа", paymentDate);
            // Unlike AddInnerTransfer, this stores clientId, orderId, article and comment even
            // when they are zero, null or empty. Only the company reference is skipped when it is
            // zero.
            values.Add("СтатьяДвиженияДенежныхСредств", article);
            values.Add("Название", comment);
            values.Add("СтатусПлатежа", "Оплачен");
            // The rate is stored as the enum member's name, and that same name is the key
            // Helper.CalculateNDS looks up.
            values.Add("СтавкаНдс", NDS.ToString());
            // The VAT amount is sum times the factor. With НДС20 the factor is 0.2, so 1200 gives
            // 240. With НДС20_120 it is 20/120, so 1200 gives 200, the VAT already contained in
            // the sum. БезНДС and НДС0 give 0.
            values.Add("СуммаНдс", sum * Helper.CalculateNDS(NDS.ToString()));
            // Every payment is flagged for tax accounting, whatever its rate.
            values.Add("ОтражатьВНалоговомУчете", true);
            values.Add("СуммаПлатежа", sum);
            // As in AddInnerTransfer, the direction decides which of СуммаПриход or СуммаРасход is
            // filled.
            switch (transferDirection)
            {
                case TransferDirection.Input:
                    values.Add("СуммаПриход", sum);
                    values.Add("НаправлениеПлатежа", "Приход");
                    break;
                case TransferDirection.Output:
                    values.Add("СуммаРасход", sum);
                    values.Add("НаправлениеПлатежа", "Расход");
                    break;
            }
            if (!string.IsNullOrEmpty(user)) values.Add("РедакторОбъекта", user);
            // The record is placed under the order when one is given, otherwise under the client.
            // With both ids zero, the parent passed is 0.
            return InsertObject(Sections.Data, (orderId > 0) ? orderId : clientId, type, values);
        }

        /// <summary>
        /// Добавление оплаты от клиента\поставщикам
        /// </summary>
        /// <param name="transferDirection">Направление перевода</param>
        /// <param name="clientId">Идентификатор объекта клиента</param>
        /// <param name="orderId">Идентификатор объекта договора\контракта</param>
        /// <param name="article">Наименование статьи движения денежных средств</param>
        /// <param name="paymentDate">Дата и время платежа</param>
        /// <param name="sum">Сумма</param>
        /// <param name="paymentMethod">Способ оплаты</param>
        /// <param name="NDS">Ставка НДС</param>
        /// <param name="comment">Комментарий</param>
        /// <returns>Идентификатор созданного объекта "Платеж"</returns>
        public virtual uint AddPayment(TransferDirection transferDirection, uint clientId, uint orderId, string article, DateTime paymentDate, double sum, PaymentMethod paymentMethod, RateOfNDS NDS, string comment)
            => AddPayment(transferDirection, 0, clientId, orderId, article, paymentDate, sum, paymentMethod, NDS, comment, null);

    }
}
