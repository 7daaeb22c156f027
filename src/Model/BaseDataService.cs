/*
 * Turns search results from a WebDataClient into model objects whose properties carry
 * PropertyAttribute. CreateQueryItem builds a query that selects the attributed names. GetList and
 * GetInstance run a query over a fresh client and pass each JSON row to CreateInstance.
 * CreateInstance copies each matching scalar value into its property through the generic
 * Extensions.To conversion. Properties that lack the attribute, or whose name has no value in the
 * row, keep their defaults.
 */
using ZenteRa.Lib.Client;
using ZenteRa.Lib.Query;
using ZenteRa.Lib.Model.Attributes;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZenteRa.Lib.Model
{
    public abstract class BaseDataService
    {
        protected T CreateInstance<T>(JObject item) where T : new()
        {
            var instance = new T();

            foreach (var p in typeof(T).GetProperties())
            {
                var attr = Attribute.GetCustomAttribute(p, typeof(PropertyAttribute)) as PropertyAttribute;

                if (attr != null)
                {
                    // A missing key gives null here, and so does a non-scalar token such as an
                    // object or array; in both cases the property is skipped.
                    var property = item.GetValue(attr.Name) as JValue;

                    if (property != null)
                    {
                        var propertyType = p.PropertyType;
                        // The property type is known only at run time, so Extensions.To is closed
                        // over that type by reflection and invoked with the raw JValue.Value. The
                        // target argument is ignored because the method is static.
                        var value = typeof(Extensions).GetMethod("To", BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(propertyType).Invoke(property, new[] { property.Value });

                        p.SetValue(instance, value);
                    }
                }
            }

            return instance;
        }

        protected IList<T> GetList<T>(QueryItem query) where T : new()
        {
            // Each call opens and disposes its own client, and the rows are copied into the list
            // before disposal.
            using (var client = new WebDataClient())
            {
                var result = client.Search(query);
                var items = new List<T>();

                foreach (var item in result.ResultItems())
                {
                    var instance = CreateInstance<T>(item);

                    items.Add(instance);
                }

                return items;
            }
        }

        protected T GetInstance<T>(QueryItem query) where T : new()
        {
            using (var client = new WebDataClient())
            {
                var result = client.Search(query);

                // No match returns default(T), which is null for class models, rather than
                // throwing.
                if (result.ResultCount() == 0)
                {
                    return default(T);
                }
    
                // Only the first row is used; any further rows are ignored.
                var item = result.ResultItem(0);
                var instance = CreateInstance<T>(item);

                return instance;
            }
        }

        protected QueryItem CreateQueryItem<T>(string type, Query.Enums.Level level)
        {
            var query = new QueryItem();

            query.AddType(type, level);

            foreach (var p in typeof(T).GetProperties())
            {
                var attr = p.GetCustomAttribute<PropertyAttribute>(true);

                if (attr != null)
                {
                    query.AddProperty(attr.Name);
                }
            }

            return query;
        }

        /// <summary>
        /// Lazily yields the attributed names in the order GetProperties returns them; nothing is
        /// read until the sequence is enumerated.
        /// </summary>
        protected IEnumerable<string> GetProperties<T>()
        {
            var properties = typeof(T).GetProperties();

            foreach (var p in properties)
            {
                var attr = Attribute.GetCustomAttribute(p, typeof(PropertyAttribute)) as PropertyAttribute;

                if (attr != null)
                {
                    yield return attr.Name;
                }
            }

            yield break;
        }
    }
}
