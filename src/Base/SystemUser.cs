/*
 * Maps a system_user row: login, stored password, separate permission levels for the Data and
 * Config sections, and an allowed IP.
 */
namespace ZenteRa.Lib.Base
{
    public class SystemUser
    {
        public string login { get; set; }

        public string password { get; set; }

        public Permissions permissions_data { get; set; }

        public Permissions permissions_config { get; set; }

        public string allowed_ip { get; set; }
    }
}
