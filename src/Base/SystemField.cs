/*
 * Maps a system_field row: per-type settings for one property, such as a read-only flag and a
 * default template.
 */
namespace ZenteRa.Lib.Base
{
    public class SystemField
    {
        public uint id_type { get; set; }

        public uint id_property { get; set; }

        public bool? is_readonly { get; set; }

        public uint? autoincrement_last_value { get; set; }

        public string default_value_template { get; set; }
    }
}
