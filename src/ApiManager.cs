/*
 * Wraps a remote HTTP API whose actions are addressed as "{server}/{action}/" paths, with their
 * parameters in the query string. Each instance method adds the stored token to a parameter
 * dictionary and hands it to one of the private static transports. Request sends plain GETs and
 * RequestJson sends POSTs with a JSON body. RequestReport and DownloadFileFromRemoteUrl fetch
 * binary data, and UploadFileToRemoteUrl sends multipart uploads. All of them build the URL the
 * same way and encode parameters with ConvertToUrlString, and callers parse the response text with
 * Json.NET. GetToken and GetLogin are static, so a token can be obtained before an instance
 * exists.
 */
using JWT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace ZenteRa.Lib
{
    /// <summary>
    /// Holds one server address and one token for its whole lifetime. Derived classes supply Info
    /// and may override the virtual object-changing and file methods.
    /// </summary>
    public abstract class ApiManager
    {
        private string _server;
        /// <summary>
        /// Sent as the "token" query parameter on every instance request.
        /// </summary>
        private string _token;

        /// <summary>
        /// Получить информацию о библиотеке
        /// </summary>
        public abstract string Info { get; }

        /// <summary>
        /// A null, empty or whitespace server or token throws a plain Exception before any field is
        /// set, so an instance never holds a blank value.
        /// </summary>
        public ApiManager(string server, string token)
        {
            if (String.IsNullOrWhiteSpace(server))
                throw new Exception("Не указан сервер!");

            if (String.IsNullOrWhiteSpace(token))
                throw new Exception("Не указан токен!");

            this._server = server;
            this._token = token;
        }

        /// <summary>
        /// Получить токен
        /// </summary>
        /// <param name="server"></param>
        /// <param name="domain"></param>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static String GetToken(String server, String domain, String login, String password)
        {
            // A password that already is 32 hex digits counts as an MD5 hash and is sent as is.
            // Anything else is hashed first, so "secret" travels as its 32 lowercase hex digits. A
            // null password reaches CalculateMD5Hash and throws there. The answer must be a JSON
            // object, and its "token" field is returned.
            return JObject.Parse(Request(server, "GetToken", new Dictionary<string, object>
            {
                { "domain", domain }, { "login", login }, { "password", IsValidMD5(password) ? password : CalculateMD5Hash(password) }
            })).Value<String>("token");
        }

        /// <summary>
        /// Получить логин по токену
        /// </summary>
        /// <param name="server"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static String GetLogin(String server, String token)
        {
            // Needs only a server and a token, no instance. The server's JSON object answer
            // supplies the returned "login" field.
            return JObject.Parse(Request(server, "GetLogin", new Dictionary<string, object>
            {
                { "token", token }
            })).Value<String>("login");
        }

        /// <summary>
        /// Получить значение свойства объекта
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public T GetValue<T>(Sections section, uint id_object, String property)
        {
            // The section enum travels as its ToString text, and the id as decimal digits.
            var result = Request(_server, "GetValue", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }, { "property", property }
            });

            // The answer is an object with an "Items" array. An empty array means no object has
            // this id in this section, which is reported as LibException.
            if (JObject.Parse(result)["Items"].ToList().Count == 0)
                throw new LibException("Объект с указанным идентификатором не найден!");

            // The text is parsed again and the property is read through ValueOf, so a value that
            // cannot be converted to T yields default(T) instead of an exception.
            return JObject.Parse(result).ResultItem(0).ValueOf<T>(property);
        }

        /// <summary>
        /// Получить объект со значениями свойств
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public JObject GetValues(Sections section, uint id_object, IEnumerable<String> properties)
        {
            // Property names go as a JSON array in the POST body, for example ["Name","Date"],
            // while token, section and id stay in the query string.
            var result = JObject.Parse(RequestJson(_server, "GetValues", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }
            }, JsonConvert.SerializeObject(properties)));

            // Items is cast to a JArray here, and an empty array is treated as a missing object,
            // the same as in GetValue.
            if (((JArray)result["Items"]).Count == 0)
                throw new LibException("Объект с указанным идентификатором не найден!");

            // Returns the whole first item, whose keys are the requested properties.
            return result.ResultItem(0);
        }

        /// <summary>
        /// Добавить объект
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_parent"></param>
        /// <param name="type"></param>
        /// <param name="values"></param>
        /// <returns>Возвращает id добавленного объекта</returns>
        public virtual uint InsertObject(Sections section, uint id_parent, String type, Dictionary<String, object> values)
        {
            // Parent and type go in the query string, and the values dictionary is serialized as
            // the JSON object body. The new id is read from the answer's "id_object" field as a
            // uint.
            var result = JObject.Parse(RequestJson(_server, "InsertObject", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_parent", id_parent }, { "type", type }
            }, JsonConvert.SerializeObject(values)));

            return result.Value<uint>("id_object");
        }

        /// <summary>
        /// Добавить значение свойства объекта
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <param name="property"></param>
        /// <param name="value"></param>
        public virtual void SetObjectValue(Sections section, uint id_object, String property, object value)
        {
            // Wraps the single pair into a one-entry dictionary and posts it to the same
            // SetObjectValues action as the plural method, so ("Name","A") is sent as
            // {"Name":"A"}.
            RequestJson(_server, "SetObjectValues", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }
            }, JsonConvert.SerializeObject(new Dictionary<String, object> { { property, value } }));
        }

        /// <summary>
        /// Добавить значения свойств объекта
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <param name="values"></param>
        public virtual void SetObjectValues(Sections section, uint id_object, Dictionary<String, object> values)
        {
            // The answer text is discarded; a failure shows up only as an exception from
            // RequestJson.
            RequestJson(_server, "SetObjectValues", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }
            }, JsonConvert.SerializeObject(values));
        }

        /// <summary>
        /// Удалить объект
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        public virtual void DeleteObject(Sections section, uint id_object)
        {
            Request(_server, "DeleteObject", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }
            });
        }

        /// <summary>
        /// Переместить объект
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <param name="id_parent"></param>
        public virtual void UpdateObjectParent(Sections section, uint id_object, uint? id_parent)
        {
            // A null id_parent is sent as an empty "id_parent=" parameter, because
            // ConvertToUrlString maps null to an empty string.
            Request(_server, "UpdateObjectParent", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }, { "id_parent", id_parent }
            });
        }

        /// <summary>
        /// Выбрать поля типа объекта
        /// </summary>
        /// <param name="section"></param>
        /// <param name="id_object"></param>
        /// <returns></returns>
        public IEnumerable<uint> SelectObjectFields(Sections section, uint id_object)
        {
            // Expects a bare JSON array of numbers. The request runs here, but each uint
            // conversion waits until the returned sequence is enumerated, so a non-numeric element
            // fails only then.
            var result = JArray.Parse(Request(_server, "SelectObjectFields", new Dictionary<string, object>
            {
                { "token", _token }, { "section", section }, { "id_object", id_object }, 
            }));
            return result.Select(t => t.Value<uint>());
        }

        /// <summary>
        /// Выбрать доступные поля 
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JObject> SelectFields()
        {
            // Children<JObject> yields only the object elements of the returned array.
            return JArray.Parse(Request(_server, "SelectFields", new Dictionary<string, object>
            {
                { "token", _token }
            })).Children<JObject>();
        }

        /// <summary>
        /// Добавить поле типа объекта
        /// </summary>
        /// <param name="id_type"></param>
        /// <param name="id_property"></param>
        public void SetField(uint id_type, uint id_property, bool? is_readonly, uint? autoincrement_last_value, String default_value_template)
        {
            // Unset nullable arguments go as empty values, for example
            // "is_readonly=&autoincrement_last_value=". A set bool goes as the text "True" or
            // "False".
            Request(_server, "SetField", new Dictionary<string, object>
            {
                { "token", _token }, { "id_type", id_type }, { "id_property", id_property }, { "is_readonly", is_readonly }, { "autoincrement_last_value", autoincrement_last_value }, { "default_value_template", default_value_template }
            });
        }

        /// <summary>
        /// Выбрать все свойства объекта
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JObject> SelectProperties()
        {
            return JArray.Parse(Request(_server, "SelectProperties", new Dictionary<string, object>
            {
                { "token", _token }
            })).Children<JObject>();
        }

        /// <summary>
        /// Добавить свойство объекта
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type_name"></param>
        /// <returns></returns>
        public uint InsertProperty(String name, String type_name)
        {
            // The new property's id is read from the "id_property" field of the answer.
            return JObject.Parse(Request(_server, "InsertProperty", new Dictionary<string, object>
            {
                { "token", _token }, { "name", name }, { "type_name", type_name }
            })).Value<uint>("id_property");
        }

        /// <summary>
        /// Удалить свойство объекта
        /// </summary>
        /// <param name="id_property"></param>
        public void DeleteProperty(uint id_property)
        {
            Request(_server, "DeleteProperty", new Dictionary<string, object>
            {
                { "token", _token }, { "id_property", id_property }
            });
        }

        /// <summary>
        /// Обновить свойство объекта
        /// </summary>
        /// <param name="id_property"></param>
        /// <param name="name"></param>
        public void UpdateProperty(uint id_property, String name)
        {
            Request(_server, "UpdateProperty", new Dictionary<string, object>
            {
                { "token", _token }, { "id_property", id_property }, { "name", name }
            });
        }

        /// <summary>
        /// Uses the same password rule as GetToken, and both permission values travel as their
        /// ToString text.
        /// </summary>
        public void InsertUser(String login, String password, Permissions permissions_data, Permissions permissions_config, String allowed_ip)
        {
            Request(_server, "InsertUser", new Dictionary<string, object>
            {
                { "token", _token }, { "login", login  }, { "password", IsValidMD5(password) ? password : CalculateMD5Hash(password) }, { "permissions_data", permissions_data }, { "permissions_config", permissions_config }, { "allowed_ip", allowed_ip }
            });
        }

        /// <summary>
        /// login_old selects the user and login_new carries its new login. Under the password rule
        /// an empty password is sent as the MD5 of the empty string.
        /// </summary>
        public void UpdateUser(String login_old, String login_new, String password, Permissions permissions_data, Permissions permissions_config, String allowed_ip)
        {
            Request(_server, "UpdateUser", new Dictionary<string, object>
            {
                { "token", _token }, { "login_old", login_old }, { "login_new", login_new }, { "password", IsValidMD5(password) ? password : CalculateMD5Hash(password) }, { "permissions_data", permissions_data }, { "permissions_config", permissions_config }, { "allowed_ip", allowed_ip }
            });
        }

        public void DeleteUser(String login)
        {
            Request(_server, "DeleteUser", new Dictionary<string, object>
            {
                { "token", _token }, { "login", login }
            });
        }

        /// <summary>
        /// Returns the object elements of the user array the server sends back.
        /// </summary>
        public IEnumerable<JObject> SelectUsers()
        {
            return JArray.Parse(Request(_server, "SelectUsers", new Dictionary<string, object>
            {
                { "token", _token }
            })).Children<JObject>();
        }

        /// <summary>
        /// Выбрать типы объектов
        /// </summary>
        /// <returns></returns>
        public IEnumerable<JObject> SelectTypes()
        {
            return JArray.Parse(Request(_server, "SelectTypes", new Dictionary<string, object>
            {
                { "token", _token }
            })).Children<JObject>();
        }

        /// <summary>
        /// Добавить тип объекта
        /// </summary>
        /// <param name="name"></param>
        /// <param name="id_parent"></param>
        /// <returns></returns>
        public uint InsertType(String name, uint? id_parent)
        {
            // A null id_parent is sent empty, and the new id comes from the "id_type" field.
            return JObject.Parse(Request(_server, "InsertType", new Dictionary<string, object>
            {
                { "token", _token }, { "name", name }, { "id_parent", id_parent }
            })).Value<uint>("id_type");
        }

        /// <summary>
        /// Обновить тип объекта
        /// </summary>
        /// <param name="id_type"></param>
        /// <param name="name"></param>
        /// <param name="id_parent"></param>
        public void UpdateType(uint id_type, String name, uint? id_parent)
        {
            Request(_server, "UpdateType", new Dictionary<string, object>
            {
                { "token", _token }, { "id_type", id_type }, { "name", name }, { "id_parent", id_parent }
            });
        }

        /// <summary>
        /// Удалить тип объекта
        /// </summary>
        /// <param name="id_type"></param>
        public void DeleteType(uint id_type)
        {
            Request(_server, "DeleteType", new Dictionary<string, object>
            {
                { "token", _token }, { "id_type", id_type }
            });
        }

        /// <summary>
        /// The argument is a local path. The file is posted as multipart form data, and the
        /// answer's "file" field is returned.
        /// </summary>
        public virtual String WriteFile(String file)
        {
            string result = UploadFileToRemoteUrl(_server, "WriteFile", new Dictionary<string, object> { { "token", _token } }, file);
            return JObject.Parse(result).Value<String>("file");
        }

        public virtual Byte[] ReadFile(String file)
        {
            // The name is passed twice: as filename only to pick a Content-Type from its
            // extension, and as the "file" query parameter that names what to fetch.
            byte[] buffer = DownloadFileFromRemoteUrl(_server, "ReadFile", file, new Dictionary<string, object>
            {
                { "token", _token }, { "file", file }
            });

            return buffer;
        }

        public virtual void DeleteFile(String file)
        {
            Request(_server, "DeleteFile", new Dictionary<string, object>
            {
                { "token", _token }, { "file", file }
            });
        }

        public JObject Search(Query.QueryItem query, Sections section)
        {
            // Runs a full, blocking garbage collection before each search request.
            GC.Collect();

            // Writes the section into the caller's query object, which keeps this section after
            // the call.
            query.Section = section;

            // The whole query, section included, goes as the JSON body. The answer object is the
            // shape that ResultCount, ResultTotalCount and ResultItems read.
            return JObject.Parse(RequestJson(_server, "Search", new Dictionary<string, object>
            {
                { "token", _token }
            }, JsonConvert.SerializeObject(query)));
        }

        public void Print(String name, IDictionary<string, object> values)
        {
            string filename;

            // Copying first leaves the caller's dictionary unchanged. Add throws ArgumentException
            // if the caller's values already hold a "token" or "name" key.
            values = new Dictionary<string, object>(values);
            values.Add("token", _token);
            values.Add("name", name);

            // The report bytes come back together with the URL-decoded name from the
            // Content-Disposition header.
            byte[] buffer = RequestReport(_server, "Print", values, out filename);

            string folder = Path.GetFullPath(KnownFolders.GetPath(KnownFolder.Downloads));
            // The file name is "report_" plus the server's name inside the Downloads folder. An
            // existing file with that name is overwritten by WriteAllBytes.
            string path = Path.GetFullPath(Path.Combine(folder, "report_" + filename));

            string folderPrefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The resolved path must begin with the folder plus one separator, compared
            // case-insensitively. A server name of "/../../a.pdf" gives
            // folder\report_\..\..\a.pdf, which resolves above the folder and throws before
            // anything is written.
            if (!path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                throw new LibException("Недопустимое имя файла отчёта!");

            File.WriteAllBytes(path, buffer);

            // Opens the saved file with the program the shell associates with its extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public String GetPrintUrl(String name, Dictionary<string, object> values)
        {
            values = new Dictionary<string, object>(values);
            values.Add("token", _token);
            values.Add("name", name);

            // First sends all parameters with the token to the Sign action, which returns a "sign"
            // value. The Print2 URL then carries only that sign, not the token or the report
            // parameters.
            JObject result = JObject.Parse(Request(_server, "Sign", values));

            return ConstructUrl(_server, "Print2", new Dictionary<string, object>
            {
                { "sign", result.Value<String>("sign") }
            });
        }

        #region Общие методы
        /// <summary>
        /// Accepts exactly 32 characters from 0-9, a-f and A-F, such as 32 zeros. Null, any other
        /// length, or a character like 'g' gives false.
        /// </summary>
        public static bool IsValidMD5(String md5)
        {
            if (md5 == null || md5.Length != 32)
                return false;

            foreach (char c in md5)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    return false;
            
            return true;
        }

        /// <summary>
        /// Calculates MD5 hash for the specified string
        /// </summary>
        /// <param name="input">String for which you need to calculate MD5</param>
        /// <returns>The MD5 hash</returns>
        public static String CalculateMD5Hash(String input)

        {
            // Hashes the UTF-8 bytes of the input and writes each of the 16 hash bytes as two
            // lowercase hex digits. The 32-character result passes IsValidMD5, so callers that
            // check first never hash twice. A null input throws ArgumentNullException from
            // GetBytes.
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();

        }

        static String ConstructUrl(String server, String action, IDictionary<string, object> values)
        {
            if (server.LastIndexOf("/") == (server.Length - 1))
                server = server.Remove(server.Length - 1);

            string urlString = String.Format("http://{0}/{1}/?{2}", server, action, ConvertToUrlString(values));
            if (server.StartsWith("http://") || server.StartsWith("https://"))
                urlString = String.Format("{0}/{1}/?{2}", server, action, ConvertToUrlString(values));

            return urlString;
        }

        /// <summary>
        /// Builds the URL by the same rule as ConstructUrl, then sends a body-less GET.
        /// </summary>
        static String Request(String server, String action, IDictionary<string, object> values)
        {
            if (server.LastIndexOf("/") == (server.Length - 1))
                server = server.Remove(server.Length - 1);
            
            string urlString = String.Format("http://{0}/{1}/?{2}", server, action, ConvertToUrlString(values));
            if (server.StartsWith("http://") || server.StartsWith("https://"))
                urlString = String.Format("{0}/{1}/?{2}", server, action, ConvertToUrlString(values));

            HttpWebRequest request = WebRequest.Create(urlString) as HttpWebRequest;
            request.Method = "GET";
            request.ContentLength = 0;
            // -1 means the call waits for the response without a time limit. KeepAlive lets later
            // calls reuse the connection.
            request.Timeout = -1;
            request.KeepAlive = true;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException webException)
            {
                // When the server answered with an error status, its body becomes the message of a
                // new plain Exception with every double quote removed, so a JSON string body "Not
                // found" in quotes becomes Not found. A failure with no response, such as a name
                // lookup error, rethrows the WebException.
                if (webException.Response != null)
                    using (WebResponse response = webException.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        throw new Exception(reader.ReadToEnd().Replace("\"", String.Empty));
                else throw webException;
            }
        }

        /// <summary>
        /// Non-body parameters stay in the query string from ConstructUrl, and the json text
        /// becomes the POST body.
        /// </summary>
        static String RequestJson(String server, String action, Dictionary<string, object> values, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConstructUrl(server, action, values));
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Timeout = -1;
            request.KeepAlive = true;
            // The body must be written, and the stream closed by closing the writer, before
            // GetResponse is called. Because this runs outside the try, a WebException while
            // sending is not turned into the message-only Exception.
            using (BinaryWriter bw = new BinaryWriter(request.GetRequestStream()))
            {
                // Encoding.Unicode.GetBytes yields UTF-16 little-endian bytes with no byte-order
                // mark, so "[]" becomes 4 bytes.
                byte[] buffer = Encoding.Unicode.GetBytes(json);
                bw.Write(buffer, 0, buffer.Length);
                bw.Flush();
                bw.Close();
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                    using (WebResponse response = webException.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        throw new Exception(reader.ReadToEnd().Replace("\"", String.Empty));
                else throw webException;
            }
        }

        static byte[] RequestReport(String server, String action, IDictionary<string, object> values, out String filename)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConstructUrl(server, action, values));
            request.Method = "GET";
            request.ContentLength = 0;
            request.Timeout = -1;
            request.KeepAlive = true;

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                Stream stream = response.GetResponseStream();

                // Get the file name from "content-disposition" header.
                string contentDisposition = response.Headers["content-disposition"];
                // A missing header hands null to the ContentDisposition constructor, which throws
                // ArgumentNullException outside the WebException handling.
                filename = new ContentDisposition(contentDisposition).FileName;

                // Percent escapes and '+' are decoded, so "a%20b+c.pdf" becomes "a b c.pdf".
                filename = HttpUtility.UrlDecode(filename);

                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Reads the body to its end. Disposing the BinaryReader closes the response
                    // stream.
                    return reader.ReadAllBytes();
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                    using (WebResponse response = webException.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        throw new Exception(reader.ReadToEnd().Replace("\"", String.Empty));
                else throw webException;
            }
        }

        static String UploadFileToRemoteUrl(String server, String action, Dictionary<string, object> values, String file)
        {
            string urlString = ConstructUrl(server, action, values);

            // Create a post boundary that should not occur in the data you post.

            string strBoundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            // No Timeout is set here, so the HttpWebRequest default of 100 seconds applies, unlike
            // the unlimited wait in Request and RequestJson.
            HttpWebRequest webrequest = (HttpWebRequest) WebRequest.Create(urlString);

            // Обязательно нужно, иначе ошибка 
            webrequest.ContentType = "multipart/form-data; boundary=" + strBoundary;

            webrequest.Method = "POST";
            webrequest.KeepAlive = true;

            // Note that the line endings are CRLF, or "\r\n" in C#.

            // First, Add the boundary...

            MemoryStream poststream = new MemoryStream();

            // The body starts with CRLF, then "--" and the boundary, then CRLF. The same boundary
            // with a trailing "--" closes the part.
            byte[] boundarybytes = ASCIIEncoding.ASCII.GetBytes("\r\n--" + strBoundary + "\r\n");
            poststream.Write(boundarybytes, 0, boundarybytes.Length);

            // ...then the headers...

            String strFileHeader = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n";

            // Добавить файлы к запросу

            string strRequest = string.Format(strFileHeader, "uplTheFile", file);
            // The form field name is fixed, and the filename attribute carries the path exactly as
            // passed, directories included. It is encoded as UTF-8, so non-ASCII characters keep
            // their bytes.
            byte[] requestbytes = Encoding.UTF8.GetBytes(strRequest);
            poststream.Write(requestbytes, 0, requestbytes.Length);

            // ...and the file itself...

            using (FileStream fileInput = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                // Copies the file in 1024-byte chunks, so the whole upload sits in memory before
                // sending.
                byte[] bytesInStream = new byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileInput.Read(bytesInStream, 0, bytesInStream.Length)) != 0)
                {
                    poststream.Write(bytesInStream, 0, bytesRead);
                }
            }

            // ...and finally the trailing boundary.

            byte[] trailer = ASCIIEncoding.ASCII.GetBytes("\r\n--" + strBoundary + "--");
            poststream.Write(trailer, 0, trailer.Length);

            // ContentLength must be known before GetRequestStream is called, which is why the body
            // is assembled in the MemoryStream first.
            webrequest.ContentLength = poststream.Length;

            using (Stream requestStream = webrequest.GetRequestStream())
            {
                poststream.Position = 0;
                byte[] buffer = new Byte[poststream.Length];

                // The assembled body is copied into one array and written to the request in a
                // single call.
                poststream.Read(buffer, 0, buffer.Length);
                poststream.Close();

                requestStream.Write(buffer, 0, buffer.Length);
            }

            #region Процесс отправки запроса
            try
            {
                using (WebResponse webresponse = webrequest.GetResponse())
                {
                    // Returns the raw answer text, which WriteFile parses as JSON.
                    StreamReader readstream = new StreamReader(webresponse.GetResponseStream());

                    // Возврат ответа с именем файла, с которым он был создан в хранилище
                    return readstream.ReadToEnd();
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                    using (WebResponse response = webException.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        throw new Exception(reader.ReadToEnd().Replace("\"", String.Empty));
                else throw webException;
            }
            #endregion
        }

        static byte[] DownloadFileFromRemoteUrl(String server, String action, String filename, Dictionary<string, object> values)
        {
            string urlString = ConstructUrl(server, action, values);
            
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(urlString);

            // Only a non-blank extension, such as ".pdf" from "a.pdf", sets a Content-Type, chosen
            // by HttpContentType. No Timeout is set, so the 100-second default applies.
            string ext = Path.GetExtension(filename);
            if (!String.IsNullOrWhiteSpace(ext))
                webrequest.ContentType = HttpContentType.GetMimeType(ext);

            webrequest.Method = "GET";

            try
            {
                HttpWebResponse response = (HttpWebResponse)webrequest.GetResponse();

                Stream stream = response.GetResponseStream();

                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Loads the whole response body into one array.
                    return reader.ReadAllBytes();
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                    using (WebResponse response = webException.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        throw new Exception(reader.ReadToEnd().Replace("\"", String.Empty));
                else throw webException;
            }
        }

        /// <summary>
        /// Keys are written raw, while each value is converted with ToString and URL-encoded, and
        /// null becomes empty. Pairs follow the dictionary's enumeration order, so {token:"a b",
        /// id:5, p:null} gives "token=a+b&amp;id=5&amp;p=".
        /// </summary>
        static String ConvertToUrlString(IDictionary<string, object> values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                string key = values.ElementAt(i).Key;
                string value = (values.ElementAt(i).Value == null) ? String.Empty : HttpUtility.UrlEncode(values.ElementAt(i).Value.ToString());
                sb.AppendFormat("{2}{0}={1}", key, value, (i == 0 ? String.Empty : "&"));
            }
            return sb.ToString();
        }
        #endregion
    }
}
