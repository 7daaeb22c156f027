using ZenteRa.Lib.Query.Enums;

namespace ZenteRa.Lib.Query
{
    /// <summary>
    /// Условие запроса объектов
    /// </summary>
    public interface ICondition
    {
        /// <summary>
        /// Тип условия
        /// </summary>
        ConditionType Type { get; }
    }
}
