/*
 * Turns receipt type codes 1 to 4 into Russian captions for sale, sale return, purchase and
 * purchase return; any other code gives an empty string.
 */
namespace Commons
{
    public static class StringsHelper
    {
        public static string GetRecType(int recType)
        {
            switch (recType)
            {
                case 1: return "ПРОДАЖА"; 
                case 2: return "ВОЗВРАТ ПРОДАЖИ";
                case 3: return "ПОКУПКА";
                case 4: return "ВОЗВРАТ ПОКУПКИ";
                default:
                    return ""; 
            }
        }

        /// <summary>
        /// Differs from GetRecType only for codes 1 and 2, which read as income and income return.
        /// </summary>
        public static string GetFiscalRecType(int recType)
        {
            switch (recType)
            {
                case 1: return "ПРИХОД";
                case 2: return "ВОЗВРАТ ПРИХОДА";
                case 3: return "ПОКУПКА";
                case 4: return "ВОЗВРАТ ПОКУПКИ";
                default:
                    return "";
            }
        }
    }
}
