/*
 * Limits results to objects from LevelFrom to LevelTo levels below id_object in the tree.
 */
namespace ZenteRa.Lib.Query
{
    public class PlaceItem
    {
        public uint id_object { get; set; }

        public int LevelFrom { get; set; }

        public int LevelTo { get; set; }
    }
}
