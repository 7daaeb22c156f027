namespace ZenteRa.Lib
{
    /// <summary>
    /// Данные токена аутентификации
    /// </summary>
    public class Session
    {
        public string login { get; set; }

        public string domain { get; set; }

        /// <summary>
        /// Срок действия, секунды Unix
        /// </summary>
        public long exp { get; set; }
    }
}
