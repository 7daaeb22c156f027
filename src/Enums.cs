/*
 * Shared enums for data sections, permission levels and folder identifiers, each member labelled
 * by a Description attribute.
 */
namespace ZenteRa.Lib
{
    using System.ComponentModel;

    /// <summary>
    /// Разделы данных
    /// </summary>
    public enum Sections
    {
        /// <summary>
        /// WebDataClient and the payment methods always target Data.
        /// </summary>
        [Description("Данные")] Data,
        [Description("Конфигурация")] Config
    }

    /// <summary>
    /// Типы разрешений
    /// </summary>
    public enum Permissions
    {
        /// <summary>
        /// Values 0 to 3 rise as rights are added: read, then write, then delete.
        /// </summary>
        [Description("Нет разрешений")] None = 0,
        [Description("Только чтение")] Read = 1,
        [Description("Чтение\\запись")] ReadWrite = 2,
        [Description("Чтение\\запись\\удаление")] ReadWriteDelete = 3
    }

    /// <summary>
    /// Each member carries a braced identifier string in its Description rather than a readable
    /// label, and the member order gives values 0 to 10.
    /// </summary>
    public enum KnownFolder
    {
        [Description("{56784854-C6CB-462B-8169-88E350ACB882}")]
        Contacts,
        [Description("{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}")]
        Desktop,
        [Description("{FDD39AD0-238F-46AF-ADB4-6C85480369C7}")]
        Documents,
        [Description("{374DE290-123F-4565-9164-39C4925E467B}")]
        Downloads,
        [Description("{1777F761-68AD-4D8A-87BD-30B759FA33DD}")]
        Favorites,
        [Description("{BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968}")]
        Links,
        [Description("{4BD8D571-6D19-48D3-BE97-422220080E43}")]
        Music,
        [Description("{33E28130-4E1E-4676-835A-98395C3BC3BB}")]
        Pictures,
        [Description("{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}")]
        SavedGames,
        [Description("{7D49D726-3C21-4F05-99AA-FDC2C9474656}")]
        SavedSearches,
        [Description("{18989B1D-99B5-455B-841C-AB7C74E4DDFC}")]
        Videos,
    }
}
