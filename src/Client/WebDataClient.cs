/*
 * Wraps a BaseDataClient behind IWebDataClient, pins every data call to the Data section and
 * reuses one login token across the instances in the process that connect with the same server,
 * domain, login and password. The token and those settings live in static fields. Each
 * constructor, under a lock, reads the token's expiry and fetches a new one only when the token
 * is absent, was got with other settings or is close to expiring, then builds its own
 * BaseDataClient with it. Every other member forwards straight to that client, so only the
 * constructor touches the token. After Dispose the client reference is null, and any later call
 * fails with NullReferenceException.
 */
using JWT;
using JWT.Serializers;
using ZenteRa.Lib.Client.Payment;
using ZenteRa.Lib.Query;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace ZenteRa.Lib.Client
{
    /// <summary>
    /// Клиент для работы с разделом данных через общий токен аутентификации
    /// </summary>
    public class WebDataClient : IWebDataClient, IDisposable
    {
        /// <summary>
        /// This field is shared by every instance and stays empty until the first constructor runs.
        /// </summary>
        private static string _token = string.Empty;

        /// <summary>
        /// The server, domain, login and password that the shared token was got with.
        /// </summary>
        private static string _tokenSettings = string.Empty;

        /// <summary>
        /// The lock makes the expiry check and the refresh one step, so constructors running at the
        /// same time request at most one new token.
        /// </summary>
        private static readonly object _tokenLock = new object();

        /// <summary>
        /// Each instance sets this only in its constructor, and Dispose clears it.
        /// </summary>
        private BaseDataClient Client { get; set; }

        /// <summary>
        /// Конструктор с параметрами подключения из настроек приложения
        /// </summary>
        public WebDataClient()
            : this(ConfigurationManager.AppSettings["server"], ConfigurationManager.AppSettings["domain"], ConfigurationManager.AppSettings["login"], ConfigurationManager.AppSettings["password"])
        {
        }

        /// <summary>
        /// Конструктор с явными параметрами подключения
        /// </summary>
        /// <param name="server">Сервер доступа к API</param>
        /// <param name="domain">Домен</param>
        /// <param name="login">Логин</param>
        /// <param name="password">Пароль</param>
        public WebDataClient(string server, string domain, string login, string password)
        {
            lock (_tokenLock)
            {
                // Because the decode call below passes false for verification, only the token's
                // payload is read and its signature is never checked.
                JsonNetSerializer serializer = new JsonNetSerializer();
                JwtValidator validator = new JwtValidator(serializer, new UtcDateTimeProvider());
                JwtDecoder decoder = new JwtDecoder(serializer, validator, new JwtBase64UrlEncoder());

                // The token is refreshed when it is empty, when it was got with other settings or
                // when its exp in Unix seconds is less than the current UTC timestamp plus 600, that
                // is, when it expires within ten minutes or already has. For example, with now at
                // 10000, an exp of 10500 is refreshed and an exp of 10700 is kept.
                string settings = string.Join("\n", server, domain, login, password);
                bool expiring = string.IsNullOrEmpty(_token) || _tokenSettings != settings
                    || decoder.DecodeToObject<Session>(_token, string.Empty, false).exp < Extensions.ConvertToUnixTimestamp(DateTime.UtcNow) + 600d;
                // GetToken is static, so the refresh needs no existing client.
                if (expiring)
                {
                    _token = ApiManager.GetToken(server, domain, login, password);
                    _tokenSettings = settings;
                }

                // Every instance gets its own client built with the current token. A later refresh
                // does not reach clients already built with an older token.
                Client = new BaseDataClient(server, _token);
            }
        }

        /// <summary>
        /// Dispose only drops the reference and releases nothing else.
        /// </summary>
        public void Dispose()
        {
            Client = null;
        }

        /// <summary>
        /// The short overloads pass straight through, and BaseDataClient fills in zero for
        /// companyId and null for user.
        /// </summary>
        public uint AddInnerTransfer(string accountName, TransferDirection transferDirection, uint clientId, uint orderId, uint paymentId, string article, DateTime transferDate, double sum, PaymentMethod paymentMethod, string comment, string documentType)
            => Client.AddInnerTransfer(accountName, transferDirection, clientId, orderId, paymentId, article, transferDate, sum, paymentMethod, comment, documentType);

        public uint AddInnerTransfer(string accountName, TransferDirection transferDirection, uint companyId, uint clientId, uint orderId, uint paymentId, string article, DateTime transferDate, double sum, PaymentMethod paymentMethod, string comment, string documentType, string user)
            => Client.AddInnerTransfer(accountName, transferDirection, companyId, clientId, orderId, paymentId, article, transferDate, sum, paymentMethod, comment, documentType, user);

        public uint AddPayment(TransferDirection transferDirection, uint companyId, uint clientId, uint orderId, string article, DateTime paymentDate, double sum, PaymentMethod paymentMethod, RateOfNDS NDS, string comment, string user)
            => Client.AddPayment(transferDirection, companyId, clientId, orderId, article, paymentDate, sum, paymentMethod, NDS, comment, user);

        public uint AddPayment(TransferDirection transferDirection, uint clientId, uint orderId, string article, DateTime paymentDate, double sum, PaymentMethod paymentMethod, RateOfNDS NDS, string comment)
            => Client.AddPayment(transferDirection, clientId, orderId, article, paymentDate, sum, paymentMethod, NDS, comment);

        /// <summary>
        /// From here on, every data member fixes Sections.Data, so this wrapper never reaches the
        /// Config section.
        /// </summary>
        public T GetValue<T>(uint id_object, string property)
            => Client.GetValue<T>(Sections.Data, id_object, property);

        public JObject GetValues(uint id_object, IEnumerable<string> properties)
            => Client.GetValues(Sections.Data, id_object, properties);

        public uint InsertObject(uint id_parent, string type, Dictionary<string, dynamic> values)
            => Client.InsertObject(Sections.Data, id_parent, type, values);

        public void SetObjectValue(uint id_object, string property, object value)
            => Client.SetObjectValue(Sections.Data, id_object, property, value);

        public void SetObjectValues(uint id_object, Dictionary<string, dynamic> values)
            => Client.SetObjectValues(Sections.Data, id_object, values);

        public void DeleteObject(uint id_object)
            => Client.DeleteObject(Sections.Data, id_object);

        public void UpdateObjectParent(uint id_object, uint id_parent)
            => Client.UpdateObjectParent(Sections.Data, id_object, id_parent);

        /// <summary>
        /// The file and print members take no section and forward their arguments unchanged.
        /// </summary>
        public string WriteFile(string file)
            => Client.WriteFile(file);

        public byte[] ReadFile(string file)
            => Client.ReadFile(file);

        public void DeleteFile(string file)
            => Client.DeleteFile(file);

        /// <summary>
        /// Search takes the section as its second argument, after the query.
        /// </summary>
        public JObject Search(QueryItem query)
            => Client.Search(query, Sections.Data);

        public void Print(string name, Dictionary<string, dynamic> values)
            => Client.Print(name, values);

        public string GetPrintUrl(string name, Dictionary<string, dynamic> values)
            => Client.GetPrintUrl(name, values);
    }
}
