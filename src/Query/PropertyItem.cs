/*
 * A selected property path, with an optional function wrapped around it in the SQL.
 */
using ZenteRa.Lib.Query.Enums;

namespace ZenteRa.Lib.Query
{
    public class PropertyItem
    {
        public string Name { get; set; }
        public Function Function { get; set; }
    }
}
