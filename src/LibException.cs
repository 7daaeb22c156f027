using System;

namespace ZenteRa.Lib
{
    /// <summary>
    /// Ошибка библиотеки
    /// </summary>
    public class LibException : Exception
    {
        public LibException(string message) : base(message) { }
    }
}
