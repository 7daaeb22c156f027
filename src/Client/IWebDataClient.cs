/*
 * Describes the client surface that callers use for the Data section: the two short payment
 * overloads, reads and writes of object properties, deletion and re-parenting of objects, stored
 * files, search, and printing from templates. No member takes a section or a token, because
 * WebDataClient supplies both, fixing the section to Data and holding the token itself. Since the
 * interface extends IDisposable, a using block clears the wrapped client when it ends. Callers
 * typed as this interface see only the overloads without companyId and user; the longer ones are
 * public on WebDataClient alone.
 */
using ZenteRa.Lib.Client.Payment;
using ZenteRa.Lib.Query;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ZenteRa.Lib.Client
{
    /// <summary>
    /// Класс клиента для работы с базой данных ZenteRa
    /// </summary>
    public interface IWebDataClient : IDisposable
    {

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
        uint AddInnerTransfer(string accountName, TransferDirection transferDirection, uint clientId, uint orderId, uint paymentId, string article, DateTime transferDate, double sum, PaymentMethod paymentMethod, string comment, string documentType);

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
        uint AddPayment(TransferDirection transferDirection, uint clientId, uint orderId, string article, DateTime paymentDate, double sum, PaymentMethod paymentMethod, RateOfNDS NDS, string comment);

        /// <summary>
        /// Получение значения свойства объекта конфигурации
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        /// <param name="property">Наименоание свойства</param>
        /// <returns></returns>
        T GetValue<T>(uint id_object, string property);

        /// <summary>
        /// Получить свойства объекта
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        /// <param name="properties">Список свойств объекта, наименования через запятую</param>
        /// <returns></returns>
        JObject GetValues(uint id_object, IEnumerable<string> properties);

        /// <summary>
        /// Добавление объекта c типом и свойствами в раздел
        /// </summary>
        /// <param name="id_parent">Идентификатор родительского объекта</param>
        /// <param name="type">Наименования типов объекта, через запятую</param>
        /// <param name="values">Свойства объекта</param>
        /// <returns></returns>
        uint InsertObject(uint id_parent, string type, Dictionary<string, dynamic> values);

        /// <summary>
        /// Обновление значения свойства объекта в конфигурации
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        /// <param name="property">Наименование свойства</param>
        /// <param name="value">Новое значение свойства</param>
        void SetObjectValue(uint id_object, string property, object value);

        /// <summary>
        /// Обновление значения свойства объекта в конфигурации
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        /// <param name="values">Новые значения свойств</param>
        void SetObjectValues(uint id_object, Dictionary<string, dynamic> values);

        /// <summary>
        /// Удаление объекта из конфигурации
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        void DeleteObject(uint id_object);

        /// <summary>
        /// Обновление идентификатора родительского объекта в конфигурации
        /// </summary>
        /// <param name="id_object">Идентификатор объекта</param>
        /// <param name="id_parent">Новый идентификатор родительского объекта</param>
        void UpdateObjectParent(uint id_object, uint id_parent);

        /// <summary>
        /// WriteFile takes a file string and returns a string. WebDataClient forwards it unchanged
        /// to BaseDataClient.WriteFile. In IDataProvider the write side names its argument
        /// file_path, while the read and delete sides name theirs file_name.
        /// </summary>
        string WriteFile(string file);
        /// <summary>
        /// ReadFile returns the whole file content as one byte array, so the complete file is held
        /// in memory at once.
        /// </summary>
        byte[] ReadFile(string file);

        /// <summary>
        /// Удаление указанного файла
        /// </summary>
        /// <param name="file">Наименование файла</param>
        void DeleteFile(string file);

        /// <summary>
        /// Выполняет запрос и заполняет модель информации типами и объектами
        /// </summary>
        /// <param name="query">Запрос объектов типов</param>
        JObject Search(QueryItem query);

        /// <summary>
        /// Печать из макетов
        /// </summary>
        /// <param name="name">Имя макета</param>
        /// <param name="values">Имена и значения подставляемых свойств</param>
        void Print(string name, Dictionary<string, dynamic> values);

        /// <summary>
        /// GetPrintUrl takes the same template name and value dictionary as Print but returns a
        /// string instead of returning nothing. WebDataClient forwards both to BaseDataClient
        /// unchanged.
        /// </summary>
        string GetPrintUrl(string name, Dictionary<string, dynamic> values);
    }
}
