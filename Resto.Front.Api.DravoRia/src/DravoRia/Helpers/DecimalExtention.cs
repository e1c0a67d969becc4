namespace Resto.Front.Api.DravoRia.Helpers
{
    using System.Globalization;

    internal static class DecimalExtention
    {
        /// <summary>
        /// Округляет сумму для передачи в ККМ.
        /// </summary>
        /// <param name="value">Сумма.</param>
        /// <returns>Строка для передачи в ККМ.</returns>
        internal static string ToMoneyString(this decimal value)
        {
            // Always two decimals with a dot, whatever the culture: 12.345 gives 12.35, 5 gives
            // 5.00.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant culture, so 1,234.50 parses as 1234.50.
        /// </summary>
        internal static decimal FromMoneyString(this string value)
        {
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
}
