/*
 * Maps a system_property row: the property's id, its name and its .NET type name.
 */
namespace ZenteRa.Lib.Base
{
    public class SystemProperty
    {
        public uint id_property { get; set; }

        public string name { get; set; }

        public string dotnet_type { get; set; }
    }
}
