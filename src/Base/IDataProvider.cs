/*
 * Declares the server-side operations a data provider must supply: issuing tokens and looking up
 * logins, search and print URLs, per-section object reads and writes, and management of fields,
 * properties, types, users and stored files. Every member except GetToken takes a token as its
 * first argument, so a caller first gets one from GetToken with domain, login and password and
 * then passes it to each call.
 */
using ZenteRa.Lib.Query;
using System.Collections.Generic;

namespace ZenteRa.Lib.Base
{
    /// <summary>
    /// Интерфейс для подключения к MySQL-БД и получению результатов выборки данных
    /// </summary>
    public interface IDataProvider
    {
        string GetToken(string domain, string login, string password);
        string GetLogin(string token);
        SearchResult<T> Search<T>(string token, QueryItem query);
        string GetPrintUrl(string token, string name, Dictionary<string, dynamic> values);
        T GetValue<T>(string token, Sections section, uint id_object, string property);
        /// <summary>
        /// Unlike GetValue, which reads one property, this reads a set of properties into a single
        /// result of the caller's chosen type.
        /// </summary>
        T GetValues<T>(string token, Sections section, uint id_object, IEnumerable<string> properties);
        /// <summary>
        /// Here id_parent is nullable, while the client-side InsertObject takes a plain uint.
        /// </summary>
        uint InsertObject(string token, Sections section, uint? id_parent, string type, Dictionary<string, dynamic> values);
        void SetObjectValues(string token, Sections section, uint id_object, Dictionary<string, dynamic> values);
        void DeleteObject(string token, Sections section, uint id_object);
        void UpdateObjectParent(string token, Sections section, uint id_object, uint? id_parent);
        IEnumerable<uint> SelectObjectFields(string token, Sections section, uint id_object);
        IEnumerable<SystemField> SelectFields(string token);
        void SetField(string token, uint id_type, uint id_property, bool? is_readonly, uint? autoincrement_last_value, string default_value_template);
        IEnumerable<SystemProperty> SelectProperties(string token);
        uint InsertProperty(string token, string name, string type_name);
        void DeleteProperty(string token, uint id_property);
        void UpdateProperty(string token, uint id_property, string name);
        /// <summary>
        /// Each user carries separate permission levels for the Data and Config sections, plus an
        /// allowed IP string.
        /// </summary>
        void InsertUser(string token, string login, string password, Permissions permissions_data, Permissions permissions_config, string allowed_ip);
        /// <summary>
        /// login_old selects the user, so the login can be renamed in the same call that changes
        /// the password, permissions and allowed IP.
        /// </summary>
        void UpdateUser(string token, string login_old, string login_new, string password, Permissions permissions_data, Permissions permissions_config, string allowed_ip);
        void DeleteUser(string token, string login);
        IEnumerable<SystemUser> SelectUsers(string token);
        IEnumerable<SystemType> SelectTypes(string token);
        uint InsertType(string token, string name, uint? id_parent);
        void UpdateType(string token, uint id_type, string name, uint? id_parent);
        void DeleteType(string token, uint id_type);
        string WriteFile(string token, string file_path);
        void DeleteFile(string token, string file_name);
        byte[] ReadFile(string token, string file_name);
    }
}
