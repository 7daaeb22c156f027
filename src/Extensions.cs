/*
 * Supplies extension helpers used across the library. They cover exception messages, Unix-second
 * conversion, loose type conversion, formatting, and reading a whole BinaryReader. Others read the
 * Count, TotalCount and Items fields of API answers, or fill dictionaries with null in place of
 * default values. ApiManager uses ReadAllBytes for downloads and ResultItem with ValueOf in
 * GetValue and GetValues, and the dictionary ValueOf converts through To<T>.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenteRa.Lib
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the innermost exception's message, not the outer one. An Exception("outer")
        /// wrapping Exception("inner") yields "inner", and an exception with no inner one yields
        /// its own message.
        /// </summary>
        public static String FirstMessage(this Exception exception)
        {
            Exception baseException = exception.InnerException;
            string message = exception.Message;

            while(baseException != null)
            {
                message = baseException.Message;
                baseException = baseException.InnerException;
            }

            return message;
        }

        /// <summary>
        /// The epoch has DateTimeKind.Unspecified, and DateTime subtraction ignores Kind, so local
        /// and UTC inputs are both counted as plain wall-clock time.
        /// </summary>
        static DateTime UNIX_START_DATE = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        public static double ConvertToUnixTimestamp(this DateTime date)
        {
            // Floors to whole seconds: 1.9 s after the epoch gives 1, and 0.5 s before it gives
            // -1.
            return Math.Floor((date - UNIX_START_DATE).TotalSeconds);
        }

        public static DateTime ConvertFromUnixTimestamp(this double timestamp)
        {
            // The result has Unspecified Kind, like the epoch it is built from.
            return UNIX_START_DATE.AddSeconds(timestamp);
        }

        public static T To<T>(this object value)
        {
            // For a Nullable<X> target, null or DBNull gives null, and anything else is converted
            // to X.
            var t = Nullable.GetUnderlyingType(typeof(T));
            if (t != null)
            {
                if (value == null || value.GetType() == typeof(DBNull))
                {
                    return default(T);
                }

                return (T)Convert.ChangeType(value, t);
            }

            // A byte[] target from a string tries Base64 first. Text that is not valid Base64
            // falls back to its UTF-16 bytes, so "zz" becomes 4 bytes.
            if (typeof(T) == typeof(byte[]))
                if (value.GetType() == typeof(String))
                    try {
                        value = Convert.FromBase64String(value.ToString());
                    }
                    catch
                    {
                        value = Encoding.Unicode.GetBytes(value.ToString());
                    }

            // for double parse, both '.' and ',' are read as the decimal separator, whatever the culture
            if(typeof(T) == typeof(Double))
                if (value.GetType() == typeof(String))
                {
                    // "3,5" becomes 3.5. "1.234,5" turns into "1.234.5" and throws
                    // FormatException.
                    value = Double.Parse(value.ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                }

            // Arrays are not IConvertible, and ChangeType returns a value that already has the
            // target type unchanged, which is why the byte[] result passes through.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Instance ToString(string) methods win over this extension, so it only runs where the
        /// static type has none, such as object.
        /// </summary>
        public static String ToString(this Object value, String format)
        {
            if (value == null)
                return null;

            try
            {
                // 3.14159 with "F2" gives "3.14". A format the value rejects throws
                // FormatException and falls back to plain ToString.
                return String.Format("{0:" + format + "}", value);
            }
            catch
            {
                return value.ToString();
            }
        }

        public static byte[] ReadAllBytes(this BinaryReader reader)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                // Reads 4096-byte blocks until Read returns 0 at the end of the stream.
                while ((read = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        public static ulong ResultCount(this JObject obj)
        {
            return obj.Value<ulong>("Count");
        }

        public static ulong ResultTotalCount(this JObject obj)
        {
            return obj.Value<ulong>("TotalCount");
        }

        public static JObject[] ResultItems(this JObject obj)
        {
            // Converts the whole Items array to an array of JObject on every call.
            return obj.Value<JArray>("Items").ToObject<JObject[]>();
        }

        public static JObject ResultItem(this JObject obj, int index)
        {
            // Rebuilds the whole item array for each index. An index outside it throws
            // IndexOutOfRangeException.
            return obj.ResultItems()[index];
        }

        public static T ValueOf<T>(this JObject obj, String property)
        {
            try
            {
                // Any failure while converting the property, such as "abc" read as int, yields
                // default(T).
                return obj.Value<T>(property);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Получить значение по ключу
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dict"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T ValueOf<T>(this IDictionary<string, object> dict, String key)
        {
            // A missing key throws from the indexer, and a stored null gives default(T). Anything
            // else is converted by To<T>.
            if (dict[key] == null)
                return default(T);

            return dict[key].To<T>();
        }

        /// <summary>
        /// Добавить значение, если оно указано
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void AddValueOrDefault(this IDictionary<string, object> dict, string key, object value)
        {
            // Empty or whitespace strings, zeros of the listed numeric types, false,
            // DateTime.MinValue, '\0' and null all count as unset. If the dictionary later goes
            // through ConvertToUrlString, such an entry is sent as an empty value.
            bool isDefault = false;

            if (value is String && String.IsNullOrWhiteSpace(Convert.ToString(value)))
                isDefault = true;

            else if (value is int && Convert.ToInt32(value) == 0)
                isDefault = true;

            else if (value is UInt32 && Convert.ToUInt32(value) == 0)
                isDefault = true;

            else if (value is byte && Convert.ToByte(value) == 0)
                isDefault = true;

            else if (value is sbyte && Convert.ToSByte(value) == 0)
                isDefault = true;

            else if (value is short && Convert.ToInt16(value) == 0)
                isDefault = true;

            else if (value is ushort && Convert.ToUInt16(value) == 0)
                isDefault = true;

            else if (value is long && Convert.ToInt64(value) == 0)
                isDefault = true;

            else if (value is ulong && Convert.ToUInt64(value) == 0)
                isDefault = true;

            else if (value is double && Convert.ToDouble(value) == 0)
                isDefault = true;

            else if (value is float && Convert.ToSingle(value) == 0)
                isDefault = true;

            else if (value is decimal && Convert.ToDecimal(value) == 0)
                isDefault = true;

            else if (value is bool && !Convert.ToBoolean(value))
                isDefault = true;

            else if (value is DateTime && Convert.ToDateTime(value) == (new DateTime()))
                isDefault = true;

            else if (value is Char && Convert.ToChar(value) == ((char)0))
                isDefault = true;

            else if (value == null)
                isDefault = true;

            // Add throws ArgumentException when the key is already present, whether the stored
            // value is null or not.
            if (isDefault)
                dict.Add(key, null);
            else
                dict.Add(key, value);
        }
    }
}
