/*
 * Turns a VAT rate name into the fraction of a sum that is VAT.
 */
namespace ZenteRa.Lib.Client.Payment
{
    public static class Helper
    {
        public static double CalculateNDS(string rateOfNDS)
        {
            switch (rateOfNDS)
            {
                case "НДС18": return 0.18;
                // Names with a suffix are inclusive: 18/118 of a gross 118 is 18. Unknown names
                // return 0.
                case "НДС18_118": return 18d / 118;
                case "НДС10": return 0.1;
                case "НДС10_110": return 10d / 110;
                case "НДС20": return 0.2;
                case "НДС20_120": return 20d / 120;
                default: return 0.0;
            }
        }
    }
}
