/*
 * The back end's start: reads appsettings.json (the command line may override any setting),
 * creates ApiDataProvider and answers each action that ApiManager calls at /{Action}/, with the
 * query string's values and, where ApiManager posts one, the body: JSON in UTF-16, or the file as
 * multipart form data. Answers are JSON written with Newtonsoft.Json; a failure answers 400 with
 * the message as its body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenteRa.Lib;
using ZenteRa.Lib.Providers;
using ZenteRa.Lib.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace ZenteRa.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Returns the app without starting it; Main runs it. ContentRootPath is set to the
        /// binary's folder, so appsettings.json is looked up beside the executable rather than in
        /// the working directory.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
            var settings = app.Configuration;
            // One provider serves every request. If TokenLifetimeMinutes is absent,
            // GetValue<double> yields 0, and tokens then get a zero lifetime.
            var provider = new ApiDataProvider(settings["ConnectionString"], settings["Secret"], TimeSpan.FromMinutes(settings.GetValue<double>("TokenLifetimeMinutes")), settings["Storage"]);

            // Map accepts any HTTP method, so GET and POST requests both reach Answer. The single
            // path segment names the action.
            app.Map("/{action}/", (HttpContext context, string action) => Answer(provider, context, action));

            return app;
        }

        private static async Task<IResult> Answer(ApiDataProvider provider, HttpContext context, string action)
        {
            var query = context.Request.Query;
            // Is null when the request has no token key; each provider call receives it as it is.
            string token = query["token"];
            // A missing or non-numeric key throws inside the try below, so the request is answered
            // with 400.
            Func<string, uint> id = key => uint.Parse(query[key]);
            // An absent or empty key gives null, so "id_parent=" clears the parent; any other text
            // must parse as uint.
            Func<string, uint?> optional = key => string.IsNullOrEmpty(query[key]) ? null : uint.Parse(query[key]);
            // Enum.Parse is case-sensitive and also accepts the member's number.
            Func<Sections> section = () => Enum.Parse<Sections>(query["section"]);
            Func<string, Permissions> permissions = key => Enum.Parse<Permissions>(query[key]);
            // Form posts are left unread so that WriteFile can still call ReadFormAsync, and a
            // zero Content-Length gives null. A GET without a Content-Length header reads to an
            // empty string. Encoding.Unicode is little-endian UTF-16.
            string body = context.Request.HasFormContentType || context.Request.ContentLength == 0 ? null : await new StreamReader(context.Request.Body, Encoding.Unicode).ReadToEndAsync();

            try
            {
                // Query actions return their answer directly. Command actions break out of the
                // switch and fall through to the empty JSON object at the end.
                switch (action)
                {
                    case "GetToken":
                        return Json(new { token = provider.GetToken(query["domain"], query["login"], query["password"]) });
                    case "GetLogin":
                        return Json(new { login = provider.GetLogin(token) });
                    case "Search":
                        // Newtonsoft.Json throws on a null body, so a Search without a body ends
                        // as a 400.
                        return Json(provider.Search<JObject>(token, JsonConvert.DeserializeObject<QueryItem>(body)));
                    case "GetValue":
                        // GetValue's single object is wrapped in the same Items shape that
                        // GetValues uses.
                        return Items(provider.GetValue<JObject>(token, section(), id("id_object"), query["property"]));
                    case "GetValues":
                        return Items(provider.GetValues<JObject>(token, section(), id("id_object"), JsonConvert.DeserializeObject<List<string>>(body)));
                    case "InsertObject":
                        return Json(new { id_object = provider.InsertObject(token, section(), optional("id_parent"), query["type"], JsonConvert.DeserializeObject<Dictionary<string, object>>(body)) });
                    case "SetObjectValues":
                        provider.SetObjectValues(token, section(), id("id_object"), JsonConvert.DeserializeObject<Dictionary<string, object>>(body));
                        break;
                    case "DeleteObject":
                        provider.DeleteObject(token, section(), id("id_object"));
                        break;
                    case "UpdateObjectParent":
                        provider.UpdateObjectParent(token, section(), id("id_object"), optional("id_parent"));
                        break;
                    case "SelectObjectFields":
                        return Json(provider.SelectObjectFields(token, section(), id("id_object")));
                    case "SelectFields":
                        return Json(provider.SelectFields(token));
                    case "SetField":
                        // is_readonly is tri-state: absent gives null, and otherwise bool.Parse
                        // accepts "true" or "false" in any letter case.
                        provider.SetField(token, id("id_type"), id("id_property"), string.IsNullOrEmpty(query["is_readonly"]) ? null : bool.Parse(query["is_readonly"]),
                            optional("autoincrement_last_value"), query["default_value_template"]);
                        break;
                    case "SelectProperties":
                        return Json(provider.SelectProperties(token));
                    case "InsertProperty":
                        return Json(new { id_property = provider.InsertProperty(token, query["name"], query["type_name"]) });
                    case "DeleteProperty":
                        provider.DeleteProperty(token, id("id_property"));
                        break;
                    case "UpdateProperty":
                        provider.UpdateProperty(token, id("id_property"), query["name"]);
                        break;
                    case "InsertUser":
                        provider.InsertUser(token, query["login"], query["password"], permissions("permissions_data"), permissions("permissions_config"), query["allowed_ip"]);
                        break;
                    case "UpdateUser":
                        provider.UpdateUser(token, query["login_old"], query["login_new"], query["password"], permissions("permissions_data"), permissions("permissions_config"), query["allowed_ip"]);
                        break;
                    case "DeleteUser":
                        provider.DeleteUser(token, query["login"]);
                        break;
                    case "SelectUsers":
                        return Json(provider.SelectUsers(token));
                    case "SelectTypes":
                        return Json(provider.SelectTypes(token));
                    case "InsertType":
                        return Json(new { id_type = provider.InsertType(token, query["name"], optional("id_parent")) });
                    case "UpdateType":
                        provider.UpdateType(token, id("id_type"), query["name"], optional("id_parent"));
                        break;
                    case "DeleteType":
                        provider.DeleteType(token, id("id_type"));
                        break;
                    case "WriteFile":
                        // The upload must arrive in the form field uplTheFile. Without it, file is
                        // null, the next line throws, and the request is answered with 400.
                        var file = (await context.Request.ReadFormAsync()).Files["uplTheFile"];
                        // A random name keeps concurrent uploads apart while keeping the original
                        // extension. For example, "файл.bin" becomes 32 hex digits followed by
                        // ".bin", and FileTests expects the stored name to end in ".bin".
                        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName));
                        try
                        {
                            // The using block closes the stream before the provider opens the
                            // path.
                            using (var stream = File.Create(path))
                                await file.CopyToAsync(stream);
                            return Json(new { file = provider.WriteFile(token, path) });
                        }
                        finally
                        {
                            // Runs after the return value has been computed and also when
                            // WriteFile throws, so the temporary copy never outlives the request.
                            File.Delete(path);
                        }
                    case "ReadFile":
                        return Results.Bytes(provider.ReadFile(token, query["file"]), "application/octet-stream");
                    case "DeleteFile":
                        provider.DeleteFile(token, query["file"]);
                        break;
                    case "Print":
                        return Report(provider, context, token, query["name"], Values(query));
                    case "Sign":
                        // The sign encodes the token, the template name and the values. Print2
                        // needs only that sign, so a plain link can fetch the report without a
                        // token.
                        return Json(new { sign = provider.GetPrintUrl(token, query["name"], Values(query)) });
                    case "Print2":
                        var sign = provider.ReadPrintSign(query["sign"]);
                        // The values come back through JSON, so their types may differ from those
                        // given to Sign; Report only turns them into text.
                        return Report(provider, context, sign.Value<string>("token"), sign.Value<string>("name"), sign["values"].ToObject<Dictionary<string, object>>());
                    default:
                        // An unknown action is answered with 404 rather than the 400 used for
                        // failures.
                        return Results.Text("Неизвестное действие: " + action, "text/plain; charset=utf-8", null, 404);
                }

                // Commands without a result answer "{}", which lets every successful response be
                // parsed as JSON.
                return Json(new { });
            }
            catch (Exception exception)
            {
                // Exceptions from query parsing, body deserialization and the provider all end
                // here.
                return Results.Text(exception.FirstMessage(), "text/plain; charset=utf-8", null, 400);
            }
        }

        private static IResult Json(object value)
        {
            // Newtonsoft.Json writes the provider's JObject results as plain JSON.
            return Results.Text(JsonConvert.SerializeObject(value), "application/json; charset=utf-8");
        }

        private static IResult Items(JObject item)
        {
            // A found object gives {"Items":[{...}]} and null gives {"Items":[]}, so callers
            // always get an array.
            return Json(new { Items = item == null ? new JObject[0] : new[] { item } });
        }

        /// <summary>
        /// Значения для макета: все из запроса, кроме token и name
        /// </summary>
        private static Dictionary<string, object> Values(IQueryCollection query)
        {
            // Each value becomes a string, so Номер=7 arrives as "7". A key repeated in the query
            // yields its values joined by commas, as StringValues.ToString does.
            return query.Where(q => q.Key != "token" && q.Key != "name").ToDictionary(q => q.Key, q => (object)q.Value.ToString());
        }

        /// <summary>
        /// Stands in for a report engine: the stored template's text with each {key} replaced by
        /// the value of that key, answered as a file named after the template.
        /// </summary>
        private static IResult Report(ApiDataProvider provider, HttpContext context, string token, string name, Dictionary<string, object> values)
        {
            // The template is a stored file read through the same token, so a missing file or a
            // bad token fails here with a 400.
            var text = Encoding.UTF8.GetString(provider.ReadFile(token, name));

            // Placeholders are replaced one key at a time. For example, "Счёт № {Номер}" with
            // Номер "7" gives "Счёт № 7". A placeholder with no matching key is left as written.
            foreach (var value in values)
                text = text.Replace("{" + value.Key + "}", Convert.ToString(value.Value));

            // UrlEncode keeps non-ASCII template names valid inside the header, at the cost of
            // turning spaces into "+".
            context.Response.Headers.ContentDisposition = "attachment; filename=\"" + HttpUtility.UrlEncode(name) + "\"";

            return Results.Bytes(Encoding.UTF8.GetBytes(text), "application/octet-stream");
        }
    }
}
