/*
 * Maps a system_type row, whose hash places the type in the type tree.
 */
namespace ZenteRa.Lib.Base
{
    public class SystemType
    {
        public uint id_type { get; set; }

        public string name { get; set; }

        public string hash { get; set; }
    }
}
