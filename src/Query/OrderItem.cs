/*
 * One ORDER BY entry: a property path and a direction.
 */
using ZenteRa.Lib.Query.Enums;

namespace ZenteRa.Lib.Query
{
    public class OrderItem
    {
        public string Property { get; set; }

        public Direction Direction { get; set; }
    }
}
