/*
 * One comparison in a condition tree: a property path, an operator and an optional operand. The
 * JsonConstructor parameter names match the JSON keys, including Propery, so deserialization fills
 * them by name.
 */
using ZenteRa.Lib.Query.Enums;
using Newtonsoft.Json;

namespace ZenteRa.Lib.Query
{
    public class ConditionItem : ICondition
    {
        [JsonConstructor]
        public ConditionItem(string Propery, Operator Operator, object Operand)
        {
            this.Propery = Propery;
            this.Operator = Operator;
            this.Operand = Operand;
        }

        public string Propery { get; set; }

        public Operator Operator { get; set; }

        public object Operand { get; set; }

        [JsonIgnore]
        public ConditionType Type
        {
            get { return ConditionType.Item; }
        }

    }
}
