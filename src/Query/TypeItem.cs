/*
 * Pairs a name with a Level; both are plain settable properties.
 */
using ZenteRa.Lib.Query.Enums;

namespace ZenteRa.Lib.Query
{
    public class TypeItem
    {
        /// <summary>
        /// Starts null; nothing validates it.
        /// </summary>
        public string Name { get; set; }

        public Level Level { get; set; }
    }
}
