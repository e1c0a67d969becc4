/*
 * Translates numeric BrideZo error codes into readable English messages through a fixed lookup
 * table, with a generic text for any code not listed. Callers pass the code to GetMessage, which
 * reads the ErrorMessages dictionary filled when the type is first used. Code 0 maps to a success
 * text, so a zero result still produces a message rather than falling through to the generic line.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.DravoRia.TalnotixTypes
{
    internal static class BrideZoErrorCodes
    {
        /// <summary>
        /// Never returns null. A code in the table returns its text, and any other code, including
        /// a negative one, returns a generic line such as "Error code: 999", so callers can always
        /// show the result.
        /// </summary>
        internal static string GetMessage(int code)
        {
            // TryGetValue does a single lookup and leaves message unset when the code is absent,
            // which is why the else branch builds its own text.
            if (ErrorMessages.TryGetValue(code, out var message))
                return message;
            else
                return $"Error code: {code}";
        }

        /// <summary>
        /// Keys must be unique: a repeated key in the initializer would make the type fail to
        /// initialize. The property has no setter, but the dictionary itself can still be changed
        /// by any code in the assembly, and such changes affect every later GetMessage call.
        /// </summary>
        internal static Dictionary<int, string> ErrorMessages { get; } = new()
        {
            { 0,   "Success, no error" },
            { 16,  "An unknown or unsupported command." },
            { 17,  "The function cannot be executed in the IDLE state." },
            { 18,  "The function cannot be executed in the NONFIS state" },
            { 19,  "The function cannot be executed in the MB FIS state" },
            { 20,  "Hardware error. There are problems with the peripherals: the printer or the customer display" },
            { 21,  "Invalid parameters in the BrideZo package: insufficient quantity of the parameters for command or the types of the parameters contain invalid values." },
            { 23,  "Invalid quantity value. The value cannot be negative" },
            { 24,  "Invalid price value. The value cannot be negative." },
            { 25,  "Invalid VAT number. Supported numbers are from 0 to 5. The VAT number 3 value cannot be changed and equals to zero" },
            { 27,  "Insufficient payment sums for the receipt." },
            { 28,  "Payment by credit sums exceeds the receipt total sum." },
            { 29,  "Invalid discount/surcharge for the item. Possible clauses: percent discount exceeds  100% value, fixed discount exceeds item price, etc." },
            { 30,  "Invalid discount / surcharge type." },
            { 34,  "Overflow of the product of the item price and quantity.This product cannot exceed 99999.99." },
            { 37,  "Invalid date format." },
            { 40,  "Invalid discount / surcharge for the receipt.Possible clauses: percent discount exceeds 100 % value, fixed discount exceeds the receipt total, no items on the receipt, etc." },
            { 41,  "No items in the current receipt." },
            { 42,  "Impossible to return an item (item void)." },
            { 49,  "The payment sum of the return receipt is not equal to the receipt total sum." },
            { 50,  "Not enough cash in the drawer." },
            { 68,  "Invalid currency identificator." },
            { 69,  "Invalid currency rate." },
            { 70,  "Currency is not set or forbidden." },
            { 71,  "Invalid VAT number." },
            { 73,  "Invalid quantity of the tare." },
            { 163, "Invalid barcode length.The barcode’s code is too long or too short for the selected barcode system." },
            { 164, "Unsupported barcode system." },
            { 165, "Unsupported character in the code of the barcode" },
            { 166, "Barcode height is out of the  supported range." },
            { 171, "Invalid range of dates or numbers." },
            { 400, "Deposit in refund receipt." },
            { 401, "Deposit cannot be fully covered in credit or cash." },
            { 402, "Refund receipt information is missing." },
            { 500, "Unknown, general mistake." },
            { 502, "The limit of Z reports in the SM." },
            { 503, "The limit of receipts in the SM." },
            { 504, "The limit of fiscal receipts in SM." },
            { 505, "The limit of non - fiscal receipts in SM" },
            { 506, "Command cannot be executed in the state of signing." },
            { 507, "Command cannot be executed in the state of receipt payment." },
            { 511, "No connected Security module" },
            { 512, "No connected printer" },
            { 520, "Problem with the security module" },
            { 521, "Error while sending to the" },
            { 522, "Error while sending to the customer display" },
            { 530, "The directory of EJ is not accessible." },
            { 532, "BrideZo cannot load required libraries." }
        };
    }
}
