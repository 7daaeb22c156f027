/*
 * Describes a search in one section and renders it as a single MySQL script through the Sql
 * getter. Builder methods fill lists of types, properties, conditions, orders, groups and places.
 * Sql registers every referenced property path and declares user variables that resolve type
 * hashes, property ids and value tables. It then assembles the SELECT as text in @CMD, because
 * table names come from those variables, and prepares and executes it. The script ends with SELECT
 * FOUND_ROWS, so its last two result sets are the page rows and the total.
 */
using ZenteRa.Lib.Query.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZenteRa.Lib.Query
{
    /// <summary>
    /// Holds the names of the two user variables for one property, not their values; dots in the
    /// property name become underscores.
    /// </summary>
    internal class SQL_Property_info {

        public string name { get; set; }

        public string value_table { get; set; }

        public string id_property { get; set; }
    }

    public class QueryItem
    {
        [JsonIgnore]
        private List<SQL_Property_info> _sql_properties;

        [JsonIgnore]
        private Dictionary<string, SQL_Property_info> _sql_columns;

        [JsonConverter(typeof(StringEnumConverter))]
        public Sections Section { get; set; }

        public List<TypeItem> Types { get; set; }

        public List<PropertyItem> Properties { get; set; }

        public ConditionCollection Conditions { get; set; }

        public List<OrderItem> Orders { get; set; }

        public List<string> Groups { get; set; }

        public List<PlaceItem> Places { get; set; }

        /// <summary>
        /// When set, the select list starts with only id_object and id_parent, leaving out type and
        /// hash.
        /// </summary>
        public bool IsLight { get; set; }

        /// <summary>
        /// Page size; zero means no limit and also forces the page to 0.
        /// </summary>
        public uint Count { get; set; }

        /// <summary>
        /// Zero-based page; the offset is Count times Page, so Count 20 and Page 2 skip 40 rows.
        /// </summary>
        public uint Page { get; set; }

        public void AddType(string name)
        {
            AddType(name, Level.Zero);
        }

        public void AddType(string name, Level level)
        {
            Types.Add(new TypeItem() { Name = name, Level = level });
        }

        public void AddProperty(string name)
        {
            AddProperty(name, Function.None);
        }

        public void AddProperty(string name, Function function)
        {
            // A name that is already present is skipped even with a different function, so the
            // first entry keeps its function.
            if (!Properties.Any(p => p.Name == name))
            {
                Properties.Add(new PropertyItem() { Name = name, Function = function });
            }
        }

        public void AddProperty(params string[] names)
        {
            foreach (var name in names)
            {
                AddProperty(name);
            }
        }

        public void AddConditionItem(Union union, string property, Operator @operator)
        {
            // The first condition cannot carry a connector, so any union is reset to None while
            // the collection is empty.
            if (Conditions.IsEmpty && union != Union.None)
            {
                union = Union.None;
            }

            // The operand is null for operators such as IsNull and IsNotNull, which need no
            // right-hand side.
            Conditions.AddConditionItem(union, property, @operator, null);
        }

        public void AddConditionItem(Union union, string property, Operator @operator, object operand)
        {
            if (Conditions.IsEmpty && union != Union.None)
            {
                union = Union.None;
            }

            Conditions.AddConditionItem(union, property, @operator, operand);
        }

        public ConditionCollection AddConditionCollection(Union union)
        {
            if (Conditions.IsEmpty && union != Union.None)
            {
                union = Union.None;
            }

            // Returns the nested collection so callers can add conditions into the parenthesised
            // group.
            return Conditions.AddConditionCollection(union);
        }


        public void AddOrder(string property, Direction direction)
        {
            Orders.Add(new OrderItem() { Property = property, Direction = direction });
        }

        public void AddGroup(string property)
        {
            Groups.Add(property);
        }

        public void AddPlace(uint id_object)
        {
            // Defaults to direct children only, at levels 1 to 1.
            Places.Add(new PlaceItem() { id_object = id_object, LevelFrom = 1, LevelTo = 1 });
        }

        public void AddPlace(uint id_object, int levelFrom, int levelTo)
        {
            Places.Add(new PlaceItem() { id_object = id_object, LevelFrom = levelFrom, LevelTo = levelTo });
        }

        /// <summary>
        /// All lists start empty rather than null, so the builders and Sql can add and iterate
        /// without checks. The defaults are the Data section and no row limit.
        /// </summary>
        public QueryItem()
        {
            Section = Sections.Data;
            Types = new List<TypeItem>();
            Properties = new List<PropertyItem>();
            Conditions = new ConditionCollection();
            Orders = new List<OrderItem>();
            Groups = new List<string>();
            Places = new List<PlaceItem>();
            this.Page = 0;
            this.Count = 0;
        }

        public QueryItem(string type, Level level, string[] properties)
            : this()
        {
            AddType(type, level);
            AddProperty(properties);
        }

        public QueryItem(string type, string[] properties)
            : this(type, Level.Zero, properties)
        {
        }

        private void Sql_AddColumn(string column)
        {
            string table_prefix = "o";

            // Top-level built-in columns come straight from the object table aliased o and need no
            // join.
            if (column == "id_object" || column == "id_parent" || column == "hash" || column == "type")
            {
                return;
            }

            // Each slash-separated segment gets its own join. For example, owner/name registers
            // columns owner and owner/name, each key prefixed by the previous one so that the
            // joins chain.
            var props = column.Split('/');

            for (var i = 0; i < props.Length; i++)
            {
                var propname = props[i];
                SQL_Property_info sql_prop = null;

                // Built-in names inside a path still get a column, joined from the object table,
                // but no property lookup, so their info stays null.
                if (propname != "id_object" && propname != "id_parent" && propname != "hash" && propname != "type")
                {
                    // Reuses the info when the same property appears in several paths, so each
                    // property is looked up once.
                    sql_prop = _sql_properties.SingleOrDefault(prop => prop.name == propname);

                    if (sql_prop == null)
                    {
                        sql_prop = new SQL_Property_info()
                        {
                            name = propname,
                            value_table = propname.Replace(".", "_") + "_value_table",
                            id_property = propname.Replace(".", "_") + "_id_property"
                        };

                        _sql_properties.Add(sql_prop);
                    }
                }

                string columnname = propname;

                // The first segment uses its bare name as key; later segments prefix the path
                // built so far.
                if (table_prefix != "o") {
                    columnname = table_prefix + "/" + propname;
                }

                // Paths shared by several columns are registered once.
                if (!_sql_columns.ContainsKey(columnname))
                {
                    _sql_columns.Add(columnname, sql_prop);
                }

                // The path so far becomes the prefix for the next segment.
                table_prefix = columnname;
            }
        }

        private string Sql_AddConditionCollection(ConditionCollection collection)
        {
            var items = new List<string>();

            if (collection.ConditionItemCount() == 0)
            {
                return string.Empty;
            }

            var enumerator = collection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;

                if (item.Type == ConditionType.Union)
                {
                    var conditionUnion = item as ConditionUnion;

                    // The connector's enum member name goes into the SQL verbatim.
                    items.Add(conditionUnion.Union.ToString());
                    continue;
                }

                if (item.Type == ConditionType.Item)
                {
                    var conditionItem = item as ConditionItem;

                    if (conditionItem.Propery == "type")
                    {
                        // type compares against the name from the joined system_type table.
                        items.Add("t.name");
                    }
                    else if (conditionItem.Propery != "id_object" && conditionItem.Propery != "id_parent" && conditionItem.Propery != "hash")
                    {
                        Sql_AddColumn(conditionItem.Propery);
                        // Property paths compare the joined table's value column. A path whose
                        // last segment is built-in uses that segment instead, so owner/id_object
                        // compares `owner/id_object`.id_object.
                        items.Add(Sql_QuoteNameInText(conditionItem.Propery) + "." + (_sql_columns[conditionItem.Propery] == null ? GetLastSegment(conditionItem.Propery) : "value"));
                    }
                    else
                    {
                        // id_object, id_parent and hash are read directly from the main object
                        // table.
                        items.Add("o." + conditionItem.Propery);
                    }

                    // Unknown operators render as null, which string.Join writes as empty text.
                    items.Add(Sql_OperatorToString(conditionItem.Operator));

                    if (conditionItem.Operand != null)
                    {
                        if(conditionItem.Operand.GetType() == typeof(string))
                        {
                            var value = conditionItem.Operand.ToString();

                            // A leading @ makes the operand another property path rather than a
                            // literal; for example, @price compares with the price column.
                            if (value.IndexOf('@') == 0)
                            {
                                value = conditionItem.Operand.ToString().Substring(1);
                                Sql_AddColumn(value);
                                items.Add(Sql_QuoteNameInText(value) + "." + (_sql_columns[value] == null ? GetLastSegment(value) : "value"));
                            }
                            else
                            {
                                // Escaping is doubled because the literal is parsed twice: once as
                                // part of the outer @CMD string, then again by the prepared
                                // statement.
                                value = value.Replace("\\", "\\\\\\\\");
                                // For example, O'Brien is written as ''O\\''Brien'' in the script.
                                // It becomes 'O\'Brien' inside @CMD and the value O'Brien when
                                // executed.
                                value = value.Replace("'", "\\\\''");
                                items.Add("''" + value + "''");
                            }
                        }
                        else if(conditionItem.Operand.GetType() == typeof(DateTime))
                        {
                            // Dates become quoted MySQL datetime literals with second precision.
                            items.Add("''" + ((DateTime)conditionItem.Operand).ToString("yyyy-MM-dd HH:mm:ss") + "''");
                        }
                        else
                        {
                            // Other operands, such as numbers, are formatted invariantly, so 1.5
                            // never turns into 1,5.
                            items.Add(string.Format(CultureInfo.InvariantCulture, "{0}", conditionItem.Operand));
                        }
                    }

                    continue;
                }

                if (item.Type == ConditionType.Collection)
                {
                    var conditionCollection = item as ConditionCollection;
                    // Nested collections recurse, and an empty one contributes an empty string.
                    var subcollection = Sql_AddConditionCollection(conditionCollection);

                    items.Add(subcollection);

                    continue;
                }

            }

            return "(" + string.Join(" ", items) + ")";
        }

        public static string Sql_OperatorToString(Operator @operator)
        {
            switch (@operator)
            {
                case Operator.Equal:
                    return "=";
                case Operator.Less:
                    return "<";
                case Operator.LessOrEqual:
                    return "<=";
                case Operator.Like:
                    return "LIKE";
                case Operator.LikeBinary:
                    return "LIKE BINARY";
                case Operator.RegExp:
                    return "REGEXP";
                case Operator.RegExpBinary:
                    return "REGEXP BINARY";
                case Operator.More:
                    return ">";
                case Operator.MoreOrEqual:
                    return ">=";
                case Operator.NotEqual:
                    return "<>";
                case Operator.IsNull:
                    return "IS NULL";
                case Operator.IsNotNull:
                    return "IS NOT NULL";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the text after the last slash. A name with no slash, or with a slash only at
        /// index 0, is returned whole; for example, owner/id_object gives id_object.
        /// </summary>
        private string GetLastSegment(string pname) {

            int idx = pname.LastIndexOf("/");

            if (idx > 0)
            {
                int len = pname.Length - idx - 1;

                return pname.Substring(idx + 1, len);
            }

            return pname;
        }

        /// <summary>
        /// Doubles backslashes and single quotes for a single-quoted MySQL literal.
        /// </summary>
        private static string Sql_EscapeText(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private static string Sql_QuoteName(string name)
        {
            // Wraps the name in backticks and doubles any backtick inside it.
            return "`" + name.Replace("`", "``") + "`";
        }

        private static string Sql_QuoteNameInText(string name)
        {
            // A backtick-quoted identifier escaped again so it can sit inside the @CMD literal.
            return Sql_EscapeText(Sql_QuoteName(name));
        }

        private static string Sql_Variable(string name)
        {
            // Quoting keeps a name with unusual characters as one user variable, for example
            // @`price_value_table`.
            return "@" + Sql_QuoteName(name);
        }

        [JsonIgnore]
        public string Sql
        {
            get
            {
                string maintable = "data";

                if (Section == Sections.Config)
                {
                    maintable = "config";
                }

                // Reset on every read so that repeated reads of Sql do not accumulate entries.
                _sql_columns = new Dictionary<string, SQL_Property_info>();
                _sql_properties = new List<SQL_Property_info>();

                // Selected, grouped and ordered paths are all registered before any join is
                // written.
                foreach (PropertyItem p in this.Properties)
                {
                    Sql_AddColumn(p.Name);
                }

                foreach (string g in this.Groups)
                {
                    Sql_AddColumn(g);
                }

                foreach (OrderItem o in this.Orders)
                {
                    Sql_AddColumn(o.Property);
                }

                // Rendering conditions can register further paths, so it runs before the join list
                // is built.
                string wherefilter = Sql_AddConditionCollection(this.Conditions);

                StringBuilder sql = new StringBuilder();

                sql.AppendLine("/* Declaration **********************************************************************************/");

                // Count 0 means no limit, giving uint.MaxValue rows from page 0.
                sql.AppendLine("SET @count = " + (this.Count == 0 ? uint.MaxValue : this.Count) + ";");
                sql.AppendLine("SET @page = " + (this.Count == 0 ? 0 : this.Page) + ";");
                sql.AppendLine("SET @offset = @count * @page;");
                sql.AppendLine("SET @valid = true;");
                sql.AppendLine();

                for (var i = 0; i < this.Places.Count; i++)
                {
                    // Builds a regex for hashes that extend the place's hash by LevelFrom to
                    // LevelTo five-character segments. For example, levels 1 to 1 select direct
                    // children only.
                    sql.AppendLine("SET @o_hash_expression_" + (i + 1) + " := concat('^', (SELECT hash FROM " + maintable + "_object WHERE id_object = " + this.Places[i].id_object + "), '([a-zA-z0-9]{5}){" + this.Places[i].LevelFrom + "," + this.Places[i].LevelTo + "}$');");
                }

                for (var i = 0; i < this.Types.Count; i++)
                {
                    var lfrom = 0;
                    var lto = 0;

                    // Level maps to a segment range: Zero gives 0 to 0 (the type itself), First 1
                    // to 1, ZeroAndFirst 0 to 1, AllWithoutZero 1 to 180 and All 0 to 180.
                    if (this.Types[i].Level == Level.First || this.Types[i].Level == Level.AllWithoutZero)
                    {
                        lfrom = 1;
                    }
                    
                    if (this.Types[i].Level == Level.First || this.Types[i].Level == Level.ZeroAndFirst) 
                    {
                        lto = 1;
                    }
                    
                    if (this.Types[i].Level == Level.AllWithoutZero || this.Types[i].Level == Level.All) 
                    {
                        lto = 180;
                    }

                    // Escaped once, because this literal is part of a plain statement and not of
                    // @CMD.
                    var typename = (this.Types[i].Name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");

                    sql.AppendLine("SET @t_hash_expression_" + (i + 1) + " = concat('^', (SELECT hash FROM system_type WHERE name = '" + typename + "'), '([a-zA-z0-9]{5}){" + lfrom + "," + lto + "}$');");
                    // Collects the matching type ids into @types_N as a comma list. The result is
                    // NULL when nothing matches, which the WHERE clause later turns into 0.
                    sql.AppendLine("SELECT GROUP_CONCAT(id_type) INTO @types_" + (i + 1) + " FROM system_type WHERE hash REGEXP @t_hash_expression_" + (i + 1) + ";");
                }

                for (var i = 0; i < _sql_properties.Count; i++)
                {
                    var propertyname = _sql_properties[i].name.Replace("\\", "\\\\").Replace("'", "''");

                    // Stores each property's id and value table in its two variables; a name with
                    // no row leaves them as they were.
                    sql.AppendLine("SELECT id_property, value_table INTO " + Sql_Variable(_sql_properties[i].id_property) + ", " + Sql_Variable(_sql_properties[i].value_table) + " FROM system_property WHERE name = '" + propertyname + "';");
                }

                // @valid becomes true only when every property's value-table variable is not null;
                // with no properties it keeps the earlier true.
                for (var i = 0; i < _sql_properties.Count; i++)
                {
                    sql.Append(i == 0 ? "SET @valid = (" : " AND (");
                    sql.Append(Sql_Variable(_sql_properties[i].value_table) + " IS NOT NULL");
                    sql.Append(i < _sql_properties.Count - 1 ? ")" : ");");
                }

                sql.AppendLine();

                sql.AppendLine("/* Define cmd **********************************************************************************/");

                // Everything from here to LIMIT is text inside a CONCAT string. That is why names
                // and literals use the doubled escaping and variables are spliced in by closing
                // and reopening the string.
                sql.AppendLine("SET @CMD = CONCAT('");

                if (this.IsLight)
                {
                    // SQL_CALC_FOUND_ROWS lets the final FOUND_ROWS report the match count without
                    // the LIMIT.
                    sql.Append("SELECT SQL_CALC_FOUND_ROWS o.id_object AS `id_object`, o.id_parent AS `id_parent`");
                }
                else 
                {
                    sql.Append("SELECT SQL_CALC_FOUND_ROWS t.name AS `type`, o.id_object AS `id_object`, o.id_parent AS `id_parent`, o.hash AS `hash`");
                }

                for (var i = 0; i < this.Properties.Count; i++)
                {
                    if(this.Properties[i].Name != "id_object" && this.Properties[i].Name != "id_parent" && this.Properties[i].Name != "hash" && this.Properties[i].Name != "type")
                    {
                        sql.Append(", ");

                        // Every selected non-built-in name was registered above, so this lookup
                        // finds an entry.
                        var sql_prop = _sql_columns[this.Properties[i].Name];
                        var sql_prop_part = "value";

                        if (sql_prop == null)
                        {
                            sql_prop_part = GetLastSegment(this.Properties[i].Name);
                        }

                        var quotedName = Sql_QuoteNameInText(this.Properties[i].Name);

                        if (this.Properties[i].Function == Function.None)
                        {
                            sql.Append(quotedName + "." + sql_prop_part + " AS " + quotedName);
                        }
                        else
                        {
                            // The Function member's name is written as the SQL function applied to
                            // the joined column.
                            sql.Append(string.Format("{0}({1}.{2}) AS {3}", this.Properties[i].Function, quotedName, sql_prop_part, quotedName));
                        }
                    }
                }

                sql.AppendLine();
                sql.AppendLine("FROM " + maintable + "_object o");
                sql.AppendLine("LEFT JOIN system_type t ON t.id_type = o.id_type");
                sql.AppendLine();

                var prefixes = new Dictionary<string, string>();
                prefixes.Add("o", "id_object");

                // Shorter paths come first, so each join's prefix alias already exists when it is
                // referenced; ties sort by key.
                foreach (var column in _sql_columns.OrderBy((c) => c.Key.Split('/').Length).ThenBy((c) => c.Key))
                {
                    var prefix = "o";
                    if (column.Key.IndexOf("/") != -1) {
                        // The prefix is the path without its last segment, and o for top-level
                        // columns.
                        prefix = column.Key.Substring(0, column.Key.LastIndexOf("/"));
                    }

                    string sql_prop_part = GetLastSegment(column.Key);
                    string quotedKey = Sql_QuoteNameInText(column.Key);
                    string quotedPrefix = Sql_QuoteNameInText(prefix);
                    
                    if (column.Value != null) {
                        // For example, owner/name in Data joins data_<name's table> aliased
                        // `owner/name` on its id_object equal to `owner`.value and its id_property
                        // equal to name's id. The variables are spliced into the text when @CMD is
                        // built.
                        sql.AppendLine("LEFT JOIN " + maintable + "_', " + Sql_Variable(column.Value.value_table) + ", ' " + quotedKey + " ON " + quotedKey + ".id_object = " + quotedPrefix + "." + prefixes[prefix] + " AND " + quotedKey + ".id_property = ', " + Sql_Variable(column.Value.id_property) + ", '");
                    }
                    else {
                        string tablename = maintable + "_object";

                        // A type segment joins a derived table that adds the type name to each
                        // object, so that segment can be read like a column.
                        if (sql_prop_part == "type") {
                            tablename = "(SELECT t.name AS `type`, o.id_object AS `id_object`, o.id_parent AS `id_parent`FROM " + maintable + "_object o LEFT JOIN system_type t ON t.id_type = o.id_type)";
                        }

                        sql.AppendLine("LEFT JOIN " + tablename + " " + quotedKey + " ON " + quotedKey + ".id_object = " + quotedPrefix + "." + prefixes[prefix]);
                    }

                    // Records which column of this alias the next segment joins on: the id, the
                    // parent, or the stored value, which the next segment treats as an object id.
                    if (sql_prop_part == "id_object")
                    {
                        prefixes.Add(column.Key, "id_object");
                    } 
                    else if (sql_prop_part == "id_parent") 
                    {
                        prefixes.Add(column.Key, "id_parent");
                    } 
                    else 
                    {
                        prefixes.Add(column.Key, "value");
                    }
                }

                sql.AppendLine();
                sql.AppendLine("WHERE true");

                for (var i = 0; i < this.Places.Count; i++)
                {
                    // All places form one OR group, so an object under any of the places matches.
                    sql.Append(i == 0 ? "AND (" : string.Empty);
                    sql.Append(string.Format("o.hash REGEXP @o_hash_expression_{0}", i + 1));
                    sql.Append(i < this.Places.Count - 1 ? " OR " : ")\r\n");
                }

                for (var i = 0; i < this.Types.Count; i++)
                {
                    sql.Append(i == 0 ? "AND (" : string.Empty);
                    // @types_N is spliced into the text when @CMD is built, giving a list such as
                    // o.id_type IN (3,4), or IN (0) when no type matched.
                    sql.Append(string.Format("o.id_type IN (', COALESCE(@types_{0},0), ')", i + 1));
                    sql.Append(i < this.Types.Count - 1 ? " OR " : ")\r\n");
                }

                // The condition tree, if any, is combined with the place and type filters using
                // AND.
                if (!string.IsNullOrWhiteSpace(wherefilter))
                {
                    sql.AppendLine();
                    sql.Append("AND " + wherefilter);
                }

                sql.AppendLine();

                for (var i = 0; i < this.Groups.Count; i++)
                {
                    sql.Append(i == 0 ? "GROUP BY " : string.Empty);
                    // Groups by the select alias of the quoted path.
                    sql.Append(Sql_QuoteNameInText(this.Groups[i]));
                    sql.Append(i < this.Groups.Count - 1 ? ", " : "\r\n");
                }

                sql.AppendLine();

                for (var i = 0; i < this.Orders.Count; i++)
                {
                    sql.Append(i == 0 ? "ORDER BY " : string.Empty);

                    switch (this.Orders[i].Direction)
                    {
                        case Direction.LengthAsc:
                            // Length directions sort by the text length of the column instead of
                            // its value.
                            sql.Append("LENGTH(" + Sql_QuoteNameInText(this.Orders[i].Property) + ") Asc");
                            break;
                        case Direction.LengthDesc:
                            sql.Append("LENGTH(" + Sql_QuoteNameInText(this.Orders[i].Property) + ") Desc");
                            break;
                        default:
                            // Other directions write their enum member name after the column.
                            sql.Append(string.Format("{0} {1}", Sql_QuoteNameInText(this.Orders[i].Property), this.Orders[i].Direction));
                            break;
                    }
                    sql.Append(i < this.Orders.Count - 1 ? ", " : "\r\n");
                }

                sql.AppendLine();
                // The offset and page size come from the variables declared above, and this line
                // closes the CONCAT.
                sql.AppendLine("LIMIT ', @offset, ',', @count);");
                sql.AppendLine();

                sql.AppendLine("/* Execute **********************************************************************************/");
                sql.AppendLine("/*SET @CMD = IF (@valid, @CMD, 'select ''Неверно указано свойство!'' AS Error');*/");
                // Executing the prepared text yields the page rows just before the final
                // FOUND_ROWS result set.
                sql.AppendLine("PREPARE CMD FROM @CMD;");
                sql.AppendLine("EXECUTE CMD;");
                sql.AppendLine("DEALLOCATE PREPARE CMD;");
                // Returns the count that SQL_CALC_FOUND_ROWS recorded, ignoring LIMIT;
                // ApiDataProvider.Search reads it from the last result set.
                sql.AppendLine("SELECT FOUND_ROWS();");

                return sql.ToString();
            }
        }
    }
}
