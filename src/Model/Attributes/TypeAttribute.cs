/*
 * Marker attribute that adds nothing beyond the inherited Name.
 */
namespace ZenteRa.Lib.Model.Attributes
{
    public class TypeAttribute: BaseAttribute
    {
        
    }

}
