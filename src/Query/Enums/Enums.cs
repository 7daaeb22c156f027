using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace ZenteRa.Lib.Query.Enums
{
    /// <summary>
    /// Типы запросов для условий запроса объектов SQL-базы данных
    /// </summary>
    public enum ConditionType
    {
        /// <summary>
        /// Элемент - простое выражение "Свойство" вида Оператор Значение
        /// Свойство с типом, или Ссылка на Объект, или Ссылка на ТМЗ с указанием типа ТМЗ
        /// </summary>
        Item,
        /// <summary>
        /// Пакет выражений, сгруппированных в одну инструкцию
        /// </summary>
        Collection,
        /// <summary>
        /// Объединение инструкций
        /// </summary>
        Union
    }
    /// <summary>
    /// Функции запроса дерева объектов по типам и связям
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Level
    {
        /// <summary>
        /// Без дерева
        /// </summary>
        Zero,
        /// <summary>
        /// В глубину без выполнения запросов
        /// </summary>
        First,
        /// <summary>
        /// В глубину с выполнением запросов
        /// </summary>
        ZeroAndFirst,
        /// <summary>
        /// Рекурсивно в глубину, связи не выполняются
        /// </summary>
        AllWithoutZero,
        /// <summary>
        /// Рекурсивно в глубину с выполнением запросов
        /// </summary>
        All
    }
    /// <summary>
    /// Формирования единой инструкции из элементов и групп условий
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Union
    {
        /// <summary>
        /// Отсутствует
        /// </summary>
        None,
        /// <summary>
        /// И
        /// </summary>
        [Description("AND")]
        And,
        /// <summary>
        /// ИЛИ
        /// </summary>
        [Description("OR")]
        Or
    }
    /// <summary>
    /// Операторы сравнения
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Operator
    {
        /// <summary>
        /// Равно [Значение 'Значение' 'Значение'] - Литерал шаблона должен полностью совпадать
        /// </summary>
        [Description("=")]
        Equal,
        /// <summary>
        /// Не равно [Значение 'Значение' 'Значение'] - Литерал шаблона должен полностью совпадать
        /// </summary>
        [Description("<>")]
        NotEqual,
        /// <summary>
        /// Больше [Значение 'Значение' 'Значение']
        /// </summary>
        [Description(">")]
        More,
        /// <summary>
        /// Меньше [Значение 'Значение' 'Значение']
        /// </summary>
        [Description("<")]
        Less,
        /// <summary>
        /// Больше или равно [Значение 'Значение' 'Значение']
        /// </summary>
        [Description(">=")]
        MoreOrEqual,
        /// <summary>
        /// Меньше или равно [Значение 'Значение' 'Значение']
        /// </summary>
        [Description("<=")]
        LessOrEqual,
        /// <summary>
        /// Шаблон с учетом регистра [Значение %SIMPLE% _SIMPLE_]
        /// </summary>
        [Description("LIKE")]
        Like,
        /// <summary>
        /// Шаблон без учета регистра [Значение %SIMpLE% _SIMPLE_]
        /// </summary>
        [Description("LIKELOW")]
        LikeBinary,
        /// <summary>
        /// Регулярное выражение с учетом регистра [Значение [_SIMPLE_][SiMpLe]]
        /// </summary>
        [Description("RLIKE")]
        RegExp,
        /// <summary>
        /// Регулярное выражение без учета регистра [Значение [_SIMPLE_][SiMpLe]]
        /// </summary>
        [Description("RLIKELOW")]
        RegExpBinary,
        /// <summary>
        /// Пусто ИСТИНА/ЛОЖЬ или Временной тип [Дата 2019-12-31]
        /// </summary>
        [Description("EMPTY")]
        IsNull,
        /// <summary>
        /// Не пусто ИСТИНА/ЛОЖЬ или временной тип [Дата 2019-12-31]
        /// </summary>
        [Description("NOT EMPTY")]
        IsNotNull
    }
    /// <summary>
    /// Функции запроса
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Function
    {
        /// <summary>
        /// Без Функций
        /// </summary>
        None,
        /// <summary>
        /// Функция Количество значения	'Свойство'
        /// </summary>
        [Description("COUNT")]
        Count,
        /// <summary>
        /// Функция Сумма 'Свойство'
        /// </summary>
        [Description("SUM")]
        Sum,
        /// <summary>
        /// Функция Среднего 'Свойство'
        /// </summary>
        [Description("AVG")]
        Avg,
        /// <summary>
        /// Функция Максимума 'Свойство'
        /// </summary>
        [Description("MAX")]
        Max,
        /// <summary>
        /// Функция Минимума значения 'Свойство'
        /// </summary>
        [Description("MIN")]
        Min
    }
    /// <summary>
    /// Сортировки запроса
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Direction
    {
        /// <summary>
        /// По возрастанию значения	Свойство 'По возрастанию'
        /// </summary>
        [Description("ORDER BY ASC")]
        Asc,
        /// <summary>
        /// По убыванию Свойство 'По убыванию'
        /// </summary>
        [Description("ORDER BY DESC")]
        Desc,
        /// <summary>
        /// По возрастанию длины 'Свойство' 'По возрастанию'
        /// </summary>
        [Description("ORDER BY LENGTH ASC")]
        LengthAsc,
        /// <summary>
        /// По убыванию длины 'Свойство' 'По убыванию'
        /// </summary>
        [Description("ORDER BY LENGTH DESC")]
        LengthDesc
    }
}
