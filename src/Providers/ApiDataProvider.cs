/*
 * The back end's data provider over MariaDB: each domain is a database of its own with the tables
 * of Server/schema.sql, and the connection string names only the database server. GetToken signs a
 * Session with the secret; every other member decodes its token with verification, demands the
 * user's permission for the section it acts in (Data for data objects, files and printing, Config
 * for config objects, types, properties, fields and users) and works in the token's domain.
 * Stored files live in the storage folder, one subfolder a domain.
 */
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ZenteRa.Lib.Base;
using ZenteRa.Lib.Query;
using ZenteRa.Lib.Query.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ZenteRa.Lib.Providers
{
    /// <summary>
    /// Поставщик данных сервера из MySQL-БД, по базе данных на домен
    /// </summary>
    public class ApiDataProvider : IDataProvider
    {
        /// <summary>
        /// Alphabet for tree hash segments. Each level adds five characters drawn from these 62
        /// letters and digits, which is also why hashes can be matched with LIKE prefixes without
        /// wildcard clashes.
        /// </summary>
        private const string HashChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Names only the database server; Connect sets the database to the token's domain on every
        /// call.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// HMAC key used for signing and for verifying both session tokens and print signatures.
        /// </summary>
        private readonly string _secret;
        /// <summary>
        /// Added to the current UTC time to form each token's exp claim.
        /// </summary>
        private readonly TimeSpan _lifetime;
        /// <summary>
        /// Root folder; Storage creates one subfolder per domain beneath it.
        /// </summary>
        private readonly string _storage;

        /// <param name="connectionString">Подключение к серверу БД, без базы данных</param>
        /// <param name="secret">Ключ подписи токенов</param>
        /// <param name="lifetime">Время жизни токена</param>
        /// <param name="storage">Папка хранилища файлов</param>
        public ApiDataProvider(string connectionString, string secret, TimeSpan lifetime, string storage)
        {
            _connectionString = connectionString;
            _secret = secret;
            _lifetime = lifetime;
            _storage = storage;
        }

        public string GetToken(string domain, string login, string password)
        {
            using (var connection = Connect(domain))
            {
                // Reads the user from the requested domain's own database, so the same login can
                // exist separately in each domain.
                var user = Rows<SystemUser>(connection, "SELECT * FROM system_user WHERE login = @p0", login).SingleOrDefault();

                // An unknown login and a wrong password raise the same message. The password is
                // compared with the stored value ignoring case.
                if (user == null || !string.Equals(user.password, password, StringComparison.OrdinalIgnoreCase))
                    throw new LibException("Неверный логин или пароль!");
            }

            // exp is the Unix time of now plus _lifetime. Decode rejects the token once that
            // moment has passed, so every later call must happen within the lifetime.
            return Encode(new Session { login = login, domain = domain, exp = (long)(DateTime.UtcNow + _lifetime).ConvertToUnixTimestamp() });
        }

        public string GetLogin(string token)
        {
            // Verifies the signature and expiry before returning the login, without touching the
            // database.
            return Decode<Session>(token).login;
        }

        public SearchResult<T> Search<T>(string token, QueryItem query)
        {
            // The server stopwatch covers the whole call, including the token check and
            // connection; db covers only executing the script and reading its results.
            var server = Stopwatch.StartNew();

            // The Read permission is checked against the query's own Section. QueryItem.Sql
            // produces a multi-statement script that relies on user variables, which Connect
            // enables.
            using (var connection = Open(token, query.Section, Permissions.Read))
            using (var command = new MySqlCommand(query.Sql, connection))
            {
                var db = Stopwatch.StartNew();
                var sets = new List<List<JObject>>();

                // Reads every result set in turn. Statements that produce no rows add nothing that
                // is used, because the results are indexed from the end.
                using (var reader = command.ExecuteReader())
                    do sets.Add(Read(reader)); while (reader.NextResult());

                db.Stop();

                // The second-to-last set holds the page rows. Json.NET converts each row to T, so
                // T's members must match column names such as id_object or the selected property
                // paths.
                var items = sets[sets.Count - 2].Select(r => r.ToObject<T>()).ToList();
                // The last set is the single-row SELECT FOUND_ROWS(), and its first column becomes
                // TotalCount.
                return new SearchResult<T>(items, sets[sets.Count - 1][0].Values().First().Value<uint>(), db.Elapsed, server.Elapsed);
            }
        }

        public string GetPrintUrl(string token, string name, Dictionary<string, dynamic> values)
        {
            // Opens and immediately disposes a connection only to enforce Data read permission.
            Open(token, Sections.Data, Permissions.Read).Dispose();

            // Signs the caller's token together with the name and values. ReadPrintSign later
            // verifies this signature and returns the same three entries.
            return Encode(new Dictionary<string, object> { { "token", token }, { "name", name }, { "values", values } });
        }

        /// <summary>
        /// Проверить подпись GetPrintUrl и получить её token, name и values
        /// </summary>
        public JObject ReadPrintSign(string sign)
        {
            return Decode<JObject>(sign);
        }

        public T GetValue<T>(string token, Sections section, uint id_object, string property)
        {
            // Wraps the single name in an array and reuses GetValues.
            return GetValues<T>(token, section, id_object, new[] { property });
        }

        public T GetValues<T>(string token, Sections section, uint id_object, IEnumerable<string> properties)
        {
            // No type is added, so any object in the section can match, narrowed only by the id
            // condition.
            var query = new QueryItem() { Section = section };

            query.AddProperty(properties.ToArray());
            // As the first condition it takes Union.None. QueryItem would reset any other union to
            // None anyway.
            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id_object);

            // Returns default(T) when no object has this id.
            return Search<T>(token, query).Items.FirstOrDefault();
        }

        public uint InsertObject(string token, Sections section, uint? id_parent, string type, Dictionary<string, dynamic> values)
        {
            using (var connection = Open(token, section, Permissions.ReadWrite))
            {
                // The type must exist by name before anything is written; otherwise the call
                // throws and no row is added.
                var systemType = Rows<SystemType>(connection, "SELECT * FROM system_type WHERE name = @p0", type).SingleOrDefault();

                if (systemType == null)
                    throw new LibException("Тип объекта не найден: " + type);

                // Checks every value key against system_property up front, so an unknown name
                // throws before the object row is inserted.
                var properties = Properties(connection, values.Keys);
                // Zero and null both mean root. A lifted comparison of null with 0 is false, so
                // null stays null; for example, 0 becomes null and 7 stays 7.
                var parent = id_parent > 0 ? id_parent : null;
                // The hash is the parent's hash plus a fresh five-character segment, or just the
                // segment for a root object. The returned LastInsertedId is the new object's
                // auto-increment id.
                var id_object = (uint)Execute(connection, "INSERT INTO " + Table(section) + "_object (id_parent, id_type, hash) VALUES (@p0, @p1, @p2)",
                    parent, systemType.id_type, HashOf(connection, Table(section) + "_object", "id_object", parent) + NewHash());

                SetValues(connection, section, id_object, properties, values);

                return id_object;
            }
        }

        public void SetObjectValues(string token, Sections section, uint id_object, Dictionary<string, dynamic> values)
        {
            // Properties throws for any unknown key before SetValues writes anything.
            using (var connection = Open(token, section, Permissions.ReadWrite))
                SetValues(connection, section, id_object, Properties(connection, values.Keys), values);
        }

        public void DeleteObject(string token, Sections section, uint id_object)
        {
            // Removes the object and every descendant in one statement: all rows whose hash starts
            // with this object's hash. HashOf throws if the id does not exist.
            using (var connection = Open(token, section, Permissions.ReadWriteDelete))
                Execute(connection, "DELETE FROM " + Table(section) + "_object WHERE hash LIKE CONCAT(@p0, '%')", HashOf(connection, Table(section) + "_object", "id_object", id_object));
        }

        public void UpdateObjectParent(string token, Sections section, uint id_object, uint? id_parent)
        {
            using (var connection = Open(token, section, Permissions.ReadWrite))
            {
                // Zero or null moves the object to the root.
                var parent = id_parent > 0 ? id_parent : null;

                // Move rewrites the hashes of the whole subtree and reads the new parent's hash
                // first, so a missing parent throws before id_parent is changed.
                Move(connection, Table(section) + "_object", "id_object", id_object, parent);
                Execute(connection, "UPDATE " + Table(section) + "_object SET id_parent = @p0 WHERE id_object = @p1", parent, id_object);
            }
        }

        public IEnumerable<uint> SelectObjectFields(string token, Sections section, uint id_object)
        {
            // Lists the id_property of each field configured for the object's type. The result is
            // empty when the object is missing or its type has no fields.
            using (var connection = Open(token, section, Permissions.Read))
                return Rows<SystemField>(connection, "SELECT f.* FROM system_field f JOIN " + Table(section) + "_object o ON o.id_type = f.id_type WHERE o.id_object = @p0", id_object).Select(f => f.id_property).ToList();
        }

        public IEnumerable<SystemField> SelectFields(string token)
        {
            using (var connection = Open(token, Sections.Config, Permissions.Read))
                return Rows<SystemField>(connection, "SELECT * FROM system_field");
        }

        public void SetField(string token, uint id_type, uint id_property, bool? is_readonly, uint? autoincrement_last_value, string default_value_template)
        {
            // When the row clashes with an existing one on a unique key, REPLACE deletes that row
            // and inserts this one. Null arguments therefore overwrite earlier settings rather
            // than keep them.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                Execute(connection, "REPLACE INTO system_field (id_type, id_property, is_readonly, autoincrement_last_value, default_value_template) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    id_type, id_property, is_readonly, autoincrement_last_value, default_value_template);
        }

        public IEnumerable<SystemProperty> SelectProperties(string token)
        {
            using (var connection = Open(token, Sections.Config, Permissions.Read))
                return Rows<SystemProperty>(connection, "SELECT * FROM system_property");
        }

        public uint InsertProperty(string token, string name, string type_name)
        {
            // ValueTable derives the value table from the .NET type name and throws for
            // unsupported types before the insert. The new id_property is returned.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                return (uint)Execute(connection, "INSERT INTO system_property (name, value_table, dotnet_type) VALUES (@p0, @p1, @p2)", name, ValueTable(type_name), type_name);
        }

        public void DeleteProperty(string token, uint id_property)
        {
            using (var connection = Open(token, Sections.Config, Permissions.ReadWriteDelete))
                Execute(connection, "DELETE FROM system_property WHERE id_property = @p0", id_property);
        }

        public void UpdateProperty(string token, uint id_property, string name)
        {
            // Parameters bind by position: @p0 is id_property and @p1 is the new name.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                Execute(connection, "UPDATE system_property SET name = @p1 WHERE id_property = @p0", id_property, name);
        }

        public void InsertUser(string token, string login, string password, Permissions permissions_data, Permissions permissions_config, string allowed_ip)
        {
            // The password is stored through Md5, so plain text is hashed while a value that is
            // already an MD5 digest is kept as is.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                Execute(connection, "INSERT INTO system_user (login, password, permissions_data, permissions_config, allowed_ip) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    login, Md5(password), (int)permissions_data, (int)permissions_config, allowed_ip);
        }

        public void UpdateUser(string token, string login_old, string login_new, string password, Permissions permissions_data, Permissions permissions_config, string allowed_ip)
        {
            // @p0 is the old login used to find the row. Login, password and both permission
            // levels are all overwritten together.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                Execute(connection, "UPDATE system_user SET login = @p1, password = @p2, permissions_data = @p3, permissions_config = @p4, allowed_ip = @p5 WHERE login = @p0",
                    login_old, login_new, Md5(password), (int)permissions_data, (int)permissions_config, allowed_ip);
        }

        public void DeleteUser(string token, string login)
        {
            using (var connection = Open(token, Sections.Config, Permissions.ReadWriteDelete))
                Execute(connection, "DELETE FROM system_user WHERE login = @p0", login);
        }

        public IEnumerable<SystemUser> SelectUsers(string token)
        {
            using (var connection = Open(token, Sections.Config, Permissions.Read))
                return Rows<SystemUser>(connection, "SELECT * FROM system_user");
        }

        public IEnumerable<SystemType> SelectTypes(string token)
        {
            using (var connection = Open(token, Sections.Config, Permissions.Read))
                return Rows<SystemType>(connection, "SELECT * FROM system_type");
        }

        public uint InsertType(string token, string name, uint? id_parent)
        {
            // The hash is the parent type's hash plus a new segment; a zero or null id_parent
            // makes a root type.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
                return (uint)Execute(connection, "INSERT INTO system_type (name, hash) VALUES (@p0, @p1)", name, HashOf(connection, "system_type", "id_type", id_parent > 0 ? id_parent : null) + NewHash());
        }

        public void UpdateType(string token, uint id_type, string name, uint? id_parent)
        {
            using (var connection = Open(token, Sections.Config, Permissions.ReadWrite))
            {
                // Renames first, then moves. Zero or null moves the type's subtree to the root,
                // where each hash keeps only its own last segment and what follows.
                Execute(connection, "UPDATE system_type SET name = @p1 WHERE id_type = @p0", id_type, name);
                Move(connection, "system_type", "id_type", id_type, id_parent > 0 ? id_parent : null);
            }
        }

        public void DeleteType(string token, uint id_type)
        {
            // Matches by id_type alone, unlike DeleteObject, which matches by hash prefix.
            using (var connection = Open(token, Sections.Config, Permissions.ReadWriteDelete))
                Execute(connection, "DELETE FROM system_type WHERE id_type = @p0", id_type);
        }

        public string WriteFile(string token, string file_path)
        {
            // A random 32-hex-digit name keeps the original extension. The caller must keep the
            // returned name to read or delete the file later.
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file_path);

            // Storage checks Data ReadWrite permission and ensures the domain folder exists before
            // the copy.
            File.Copy(file_path, Path.Combine(Storage(token, Permissions.ReadWrite), name));

            return name;
        }

        public void DeleteFile(string token, string file_name)
        {
            // Requires Data ReadWriteDelete permission and throws LibException when the file is
            // missing.
            File.Delete(StoredFile(token, file_name, Permissions.ReadWriteDelete));
        }

        public byte[] ReadFile(string token, string file_name)
        {
            // Requires Data Read permission and reads the whole file into memory.
            return File.ReadAllBytes(StoredFile(token, file_name, Permissions.Read));
        }

        #region Общие методы
        private string Encode(object payload)
        {
            // HS256 JWT signed with _secret, used for both session tokens and print signatures.
            return new JwtEncoder(new HMACSHA256Algorithm(), new JsonNetSerializer(), new JwtBase64UrlEncoder()).Encode(payload, _secret);
        }

        private T Decode<T>(string token)
        {
            var serializer = new JsonNetSerializer();

            // With verify set to true, the decoder checks the signature and, through the validator
            // and UTC clock, time claims such as exp. Failures throw from the JWT library rather
            // than as LibException.
            return new JwtDecoder(serializer, new JwtValidator(serializer, new UtcDateTimeProvider()), new JwtBase64UrlEncoder()).DecodeToObject<T>(token, _secret, true);
        }

        private MySqlConnection Connect(string domain)
        {
            // AllowUserVariables lets SQL text use @variables, as QueryItem.Sql and HashOf-based
            // scripts do, without them being taken for parameters. utf8mb4 covers all of Unicode.
            var connection = new MySqlConnection(new MySqlConnectionStringBuilder(_connectionString) { Database = domain, AllowUserVariables = true, CharacterSet = "utf8mb4" }.ConnectionString);

            // Returns an open connection that the caller owns and must dispose.
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Подключиться к БД домена токена, если у пользователя есть разрешение на раздел
        /// </summary>
        private MySqlConnection Open(string token, Sections section, Permissions permission)
        {
            // The domain and login come only from the verified token.
            var session = Decode<Session>(token);
            var connection = Connect(session.domain);
            // The user's row is read again on every call, so permission changes or deletion take
            // effect without a new token.
            var user = Rows<SystemUser>(connection, "SELECT * FROM system_user WHERE login = @p0", session.login).SingleOrDefault();

            // Compares the numeric values of the enum. The user passes when the level for the
            // requested section is at least the required one.
            if (user == null || (section == Sections.Data ? user.permissions_data : user.permissions_config) < permission)
            {
                // Disposes here because the caller never receives the connection.
                connection.Dispose();
                throw new LibException("Недостаточно прав!");
            }

            return connection;
        }

        private static string Table(Sections section)
        {
            // Any section other than Config maps to the data tables.
            return section == Sections.Config ? "config" : "data";
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, object[] values)
        {
            var command = new MySqlCommand(sql, connection);

            // Values bind by position as @p0, @p1 and so on. Only values are bound, and callers
            // put table and column names into the SQL text themselves.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);

            return command;
        }

        private static long Execute(MySqlConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
            {
                command.ExecuteNonQuery();
                // LastInsertedId is meaningful only after an INSERT into a table with an
                // auto-increment key; other callers ignore it.
                return command.LastInsertedId;
            }
        }

        private static List<T> Rows<T>(MySqlConnection connection, string sql, params object[] values)
        {
            // Materializes the rows before the command and reader are disposed, so callers can
            // return the list after closing their connection.
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
                return Read(reader).Select(r => r.ToObject<T>()).ToList();
        }

        private static List<JObject> Read(MySqlDataReader reader)
        {
            var rows = new List<JObject>();

            // Reads only the current result set and leaves the reader ready for NextResult.
            while (reader.Read())
            {
                var row = new JObject();

                // Keys each value by column name. NULL becomes a JSON null, and other values go
                // through JToken.FromObject.
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : JToken.FromObject(reader.GetValue(i));

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Свойства по имени; каждое из names должно быть среди них
        /// </summary>
        private static Dictionary<string, JObject> Properties(MySqlConnection connection, IEnumerable<string> names)
        {
            // Loads all property rows keyed by name; two rows with the same name would make
            // ToDictionary throw.
            var properties = Rows<JObject>(connection, "SELECT * FROM system_property").ToDictionary(p => p.Value<string>("name"));

            // Every requested name must exist, so nothing is written for a partly unknown set.
            foreach (var name in names)
                if (!properties.ContainsKey(name))
                    throw new LibException("Свойство не найдено: " + name);

            return properties;
        }

        /// <summary>
        /// Issues one REPLACE per value into the value table of the section and property. For
        /// example, a Data property whose value_table is int goes to data_int. The dynamic value is
        /// cast to object so the call binds statically to the params object[] overload.
        /// </summary>
        private static void SetValues(MySqlConnection connection, Sections section, uint id_object, Dictionary<string, JObject> properties, Dictionary<string, dynamic> values)
        {
            foreach (var value in values)
                Execute(connection, "REPLACE INTO " + Table(section) + "_" + properties[value.Key].Value<string>("value_table") + " (id_object, id_property, value) VALUES (@p0, @p1, @p2)",
                    id_object, properties[value.Key].Value<uint>("id_property"), (object)value.Value);
        }

        /// <summary>
        /// Таблица значений по имени типа .NET
        /// </summary>
        private static string ValueTable(string type_name)
        {
            // Type.GetType needs a name it can resolve, such as System.Int32. An unknown or null
            // name yields null, which falls to the exception.
            var type = Type.GetType(type_name ?? string.Empty);

            // For example, System.Boolean maps to int, System.Decimal to double, and System.Char
            // to string.
            switch (type == null ? TypeCode.Empty : Type.GetTypeCode(type))
            {
                case TypeCode.String:
                case TypeCode.Char:
                    return "string";
                case TypeCode.Boolean:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "int";
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return "double";
                case TypeCode.DateTime:
                    return "datetime";
                default:
                    throw new LibException("Недопустимый тип свойства: " + type_name);
            }
        }

        private static string Md5(string password)
        {
            // Values that ApiManager already recognises as MD5 are kept unchanged, so the hash is
            // never applied twice.
            return ApiManager.IsValidMD5(password) ? password : ApiManager.CalculateMD5Hash(password);
        }

        private static string NewHash()
        {
            // Five characters from HashChars chosen by a cryptographic generator make one tree
            // segment.
            return RandomNumberGenerator.GetString(HashChars, 5);
        }

        /// <summary>
        /// Хеш узла дерева (типа или объекта); пустой для корня (id = null)
        /// </summary>
        private static string HashOf(MySqlConnection connection, string table, string key, uint? id)
        {
            // A null id means the root and yields the empty prefix, so a root child's hash is just
            // its own segment.
            if (id == null)
                return string.Empty;

            // An id without a row throws instead of returning null.
            using (var command = Command(connection, "SELECT hash FROM " + table + " WHERE " + key + " = @p0", new object[] { id }))
                return (string)command.ExecuteScalar() ?? throw new LibException("Не найден: " + key + " = " + id);
        }

        /// <summary>
        /// Перенести узел с потомками под нового родителя: их хеши получают его префикс
        /// </summary>
        private static void Move(MySqlConnection connection, string table, string key, uint id, uint? id_parent)
        {
            // For example, for an old hash aaaaabbbbb of length 10 and a new parent hash ccccc,
            // SUBSTRING from position 6 keeps bbbbb. That gives cccccbbbbb, and a descendant
            // aaaaabbbbbddddd becomes cccccbbbbbddddd.
            var hash = HashOf(connection, table, key, id);

            // Matches the node and all descendants by prefix and keeps each hash's tail from the
            // node's own last segment onward.
            Execute(connection, "UPDATE " + table + " SET hash = CONCAT(@p1, SUBSTRING(hash, @p2)) WHERE hash LIKE CONCAT(@p0, '%')",
                hash, HashOf(connection, table, key, id_parent), hash.Length - 4);
        }

        private string Storage(string token, Permissions permission)
        {
            // The permission check always uses the Data section at the given level; the connection
            // is not needed afterwards.
            Open(token, Sections.Data, permission).Dispose();

            // Creates the domain folder if it is missing and returns its full path.
            return Directory.CreateDirectory(Path.Combine(_storage, Decode<Session>(token).domain)).FullName;
        }

        private string StoredFile(string token, string file_name, Permissions permission)
        {
            // Path.GetFileName keeps only the last path segment of file_name, so lookups resolve
            // inside the domain folder.
            var path = Path.Combine(Storage(token, permission), Path.GetFileName(file_name ?? string.Empty));

            if (!File.Exists(path))
                throw new LibException("Файл не найден: " + file_name);

            return path;
        }
        #endregion
    }
}
