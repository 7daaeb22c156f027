/*
 * Marks a model property; BaseDataService reads its Name to map stored values onto it.
 */
namespace ZenteRa.Lib.Model.Attributes
{
    public class PropertyAttribute: BaseAttribute
    {
        public bool IsReadOnly { get; set; }
    }
}
