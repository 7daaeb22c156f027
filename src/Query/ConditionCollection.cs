/*
 * Holds a query's conditions as one flat, ordered list in which a ConditionUnion marker sits
 * between the items or nested collections it joins. Newtonsoft.Json writes the collection as a
 * JSON array, each element through ConditionConverter. Both Add methods first add the union marker
 * unless it is Union.None, so a group's first condition takes None and later ones take And or Or,
 * as the tests do. AddConditionCollection returns the nested collection after it is already in the
 * list, so filling it afterwards changes this query.
 */
using ZenteRa.Lib.Query.Enums;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZenteRa.Lib.Query
{
    /// <summary>
    /// Пакет условий запроса объектов
    /// </summary>
    [JsonArray(ItemConverterType = typeof(ConditionConverter))]
    public class ConditionCollection : ICondition, IEnumerable<ICondition>
    {
        private readonly List<ICondition> _conditions;

        public ConditionCollection()
        {
            _conditions = new List<ICondition>();
        }

        public ConditionCollection(IEnumerable<ICondition> conditions)
        {
            _conditions = new List<ICondition>(conditions);
        }

        [JsonIgnore]
        public ConditionType Type
        {
            get { return ConditionType.Collection; }
        }

        [JsonIgnore]
        public bool IsEmpty
        {
            get { return _conditions.Count == 0; }
        }

        public void AddConditionItem(Union union, string property, Operator @operator, object operand)
        {
            // The marker is added before the item so that the list reads in order: item, union,
            // item.
            AddUnion(union);
            _conditions.Add(new ConditionItem(property, @operator, operand));
        }

        public ConditionCollection AddConditionCollection(Union union)
        {
            var collection = new ConditionCollection();

            AddUnion(union);
            _conditions.Add(collection);

            return collection;
        }

        public int ConditionItemCount()
        {
            // Counts only ConditionItem entries, recursing into nested collections and skipping
            // union markers. For example, one item plus a nested collection holding two items
            // gives 3.
            return _conditions.OfType<ConditionItem>().Count() + _conditions.OfType<ConditionCollection>().Sum(c => c.ConditionItemCount());
        }

        private void AddUnion(Union union)
        {
            // Union.None adds nothing, which is what the first condition of a group needs.
            if (union != Union.None)
            {
                _conditions.Add(new ConditionUnion(union));
            }
        }

        public IEnumerator<ICondition> GetEnumerator()
        {
            return _conditions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
