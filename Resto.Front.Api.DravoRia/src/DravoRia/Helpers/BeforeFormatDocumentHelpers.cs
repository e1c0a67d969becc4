/*
 * Prepares a print document before formatting. It copies the text of the named header and footer
 * sections of the markup into static properties. When any section's name matches the configured
 * no-print template, it replaces the whole markup with a no-print marker. It also releases any
 * thread waiting in BillRegisteredSemaphore. Section children are flattened to strings, and QR
 * children get a prefix. Header and Footer are shared state that every call with a non-null
 * document overwrites.
 */
namespace Resto.Front.Api.DravoRia.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Resto.Front.Api.Data.Print;
    using Resto.Front.Api.TalnotixFiscalDriverPlugin;
    using Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister;
    using Resto.Front.Api.DravoRia.TalnotixTypes;
    using Resto.Front.Api.DravoRia.Extensions;

    internal static class BeforeFormatDocumentHelpers
    {
        /// <summary>
        /// Empty until the first document arrives; later calls replace it, so readers see the
        /// header of the last document handled.
        /// </summary>
        internal static IEnumerable<string> Header { get; private set; } = Array.Empty<string>();

        internal static IEnumerable<string> Footer { get; private set; } = Array.Empty<string>();

        internal const string NO_PRINT_DOCUMENT_TEG = "<nodoc><nodoc/>";

        internal const string QR_PREFIX = "qr:";

        internal static Document BeforeFormatDocumentHandler((Guid orderId, Document document) arg)
        {
            if (arg.document != null)
            {
                var sections = arg.document.Markup.Elements(FormatDocumentType.Section.GetEnumMemberValue());

                Header = sections.ElementValueByName(FormatDocumentType.Header.GetEnumMemberValue());
                Footer = sections.ElementValueByName(FormatDocumentType.Footer.GetEnumMemberValue());
            }

            // Names compare ordinally, ignoring case; when TalnotixSettings is null, the default
            // no-print template settings are used instead.
            if (arg.document != null && arg.document.Markup.Elements(FormatDocumentType.Section.GetEnumMemberValue())
                .Any(x => string.Equals(x.Attribute(FormatDocumentType.Name.GetEnumMemberValue())?.Value,
                    (TalnotixCashRegister.TalnotixSettings?.NoPrintReceiptTemplateSettings ?? TalnotixSettings.DefaultNoPrintReceiptTemplateSettings)?.Value,
                    StringComparison.OrdinalIgnoreCase)))
            {
                arg.document.Markup.RemoveAll();
                arg.document.Markup.Value = NO_PRINT_DOCUMENT_TEG;
            }

            // Runs on every call, including one with a null document, so waiters are released
            // whichever branch was taken.
            BillRegisteredSemaphore.Reset();

            return arg.document;
        }

        internal static IEnumerable<string> GetAdditionalByName(this XElement xElement, string name)
            => xElement.Elements(FormatDocumentType.Section.GetEnumMemberValue()).ElementValueByName(name);

        /// <summary>
        /// Collects the text of every child of each section whose name attribute matches
        /// case-insensitively; sections without a name attribute never match.
        /// </summary>
        private static IEnumerable<string> ElementValueByName(this IEnumerable<XElement> elements, string name)
        {
            var values = new List<string>();

            var elementsByAttribute = elements.Where(e => e
                .Attribute(FormatDocumentType.Name.GetEnumMemberValue())?.Value?
                .Equals(name, StringComparison.InvariantCultureIgnoreCase) == true);

            if (elementsByAttribute == null)
            {
                return values;
            }

            foreach (var element in elementsByAttribute.Elements())
            {
                var isQrAttribute = element
                    .Attribute(FormatDocumentType.Name.GetEnumMemberValue())
                    ?.Value?.Equals(FormatDocumentType.Qr.GetEnumMemberValue(), StringComparison.InvariantCultureIgnoreCase);
                // For example, a child named qr with text ABC yields qr:ABC, while any other child
                // yields its text unchanged.
                if (isQrAttribute == true)
                {
                    values.Add(QR_PREFIX + element.Value);
                }
                else
                {
                    values.Add(element.Value);
                }
            }

            return values;
        }
    }
}
