/*
 * Connector between conditions. QueryItem writes the Union enum name verbatim between the rendered
 * parts of the WHERE clause.
 */
using ZenteRa.Lib.Query.Enums;
using Newtonsoft.Json;

namespace ZenteRa.Lib.Query
{
    public class ConditionUnion : ICondition
    {
        [JsonConstructor]
        public ConditionUnion(Union Union)
        {
            this.Union = Union;
        }

        public Union Union { get; set; }

        [JsonIgnore]
        public ConditionType Type
        {
            get { return ConditionType.Union; }
        }

    }
}
