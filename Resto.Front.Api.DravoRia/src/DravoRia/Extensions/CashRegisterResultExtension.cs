/*
 * Rebuilds a cash register result's VAT totalizers from the cheque's sale lines. Lines are merged
 * into one totalizer per tax, and the VAT contained in each VAT-inclusive line sum is added to it.
 * The same result object is changed and returned, so calls can be chained.
 */
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.DravoRia.Extensions
{
    internal static class CashRegisterResultExtension
    {
        internal static CashRegisterResult UpdateChequeVatTotalizers(this CashRegisterResult result,
                                                                     IEnumerable<ChequeSale> chequeSales)
        {
            var chequeVatTotalizers = new List<CashRegisterVatData>();
            foreach (var sale in chequeSales)
            {
                // A sale joins an existing totalizer if its TaxId matches, or if both taxability
                // and rate match. A null Vat counts as a 0% rate.
                var item = chequeVatTotalizers.FirstOrDefault(item =>
                    item.TaxId == sale.TaxId ||
                   (item.IsTaxable == sale.IsTaxable && item.TaxPercent == sale.Vat.GetValueOrDefault()));

                var vat = sale.Vat.GetValueOrDefault();
                
                if (item == null)
                {
                    item = new CashRegisterVatData(
                        sale.TaxId,
                        sale.IsTaxable,
                        true,
                        sale.Vat.GetValueOrDefault(),
                        $"vat {vat}%");
                    
                    chequeVatTotalizers.Add(item);
                }
                
                // VAT is taken out of a VAT-inclusive sum. At 20%, a 120.00 line gives 20 × 120 /
                // (100 + 20) = 20.0000, rounded to four places away from zero.
                item.TaxAmount += Math.Round((vat * sale.Sum.GetValueOrDefault()) / (100 + vat), 4, MidpointRounding.AwayFromZero);
                item.HaveTaxAmount = true;
            }

            // The previous totalizers are replaced, not merged, and no sales yields an empty list.
            result.ChequeVatTotalizers = chequeVatTotalizers;
            
            return result;
        }
    }
}
