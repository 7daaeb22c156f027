namespace ZenteRa.Lib.Client.Payment
{
    /// <summary>
    /// Направление перевода денежных средств
    /// </summary>
    public enum TransferDirection
    {
        /// <summary>
        /// Приход
        /// </summary>
        Input,
        /// <summary>
        /// Расход
        /// </summary>
        Output
    }

    /// <summary>
    /// Способ оплаты
    /// </summary>
    public enum PaymentMethod
    {
        /// <summary>
        /// Внутренний перевод между кошельками
        /// </summary>
        Inner,
        /// <summary>
        /// Наличные
        /// </summary>
        Cash,
        /// <summary>
        /// Безналичный перевод
        /// </summary>
        Bank,
        /// <summary>
        /// Криптовалюта
        /// </summary>
        Crypto,
        /// <summary>
        /// Электронный кошелек
        /// </summary>
        eWallet
    }

    /// <summary>
    /// Ставка НДС
    /// </summary>
    public enum RateOfNDS
    {
        /// <summary>
        /// Без НДС
        /// </summary>
        БезНДС,
        /// <summary>
        /// Ставка НДС 0%
        /// </summary>
        НДС0,
        /// <summary>
        /// 18%
        /// </summary>
        НДС18,
        /// <summary>
        /// В том числе 18%
        /// </summary>
        НДС18_118,
        /// <summary>
        /// 10%
        /// </summary>
        НДС10,
        /// <summary>
        /// В том числе 10%
        /// </summary>
        НДС10_110,
        /// <summary>
        /// 20%
        /// </summary>
        НДС20,
        /// <summary>
        /// В том числе 20%
        /// </summary>
        НДС20_120
    }
}
