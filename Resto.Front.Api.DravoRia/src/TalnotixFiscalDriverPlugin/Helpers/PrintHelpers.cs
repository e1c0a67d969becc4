/*
 * Turns the direct child elements of an XML element into a list of trimmed text lines, and logs
 * that list as indented JSON before returning it.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.TalnotixFiscalDriverPlugin.Helpers
{
    internal static class PrintHelpers
    {
        /// <summary>
        /// Возвращает строки полученного документа
        /// </summary>
        /// <param name="xElement">Документ</param>
        internal static List<string> GetTextLines(XElement xElement)
        {
            return ParseTextLines(xElement);
        }

        /// <summary>
        /// Парсит строки из полученного документа
        /// </summary>
        /// <param name="xElement">Документ</param>
        private static List<string> ParseTextLines(XElement xElement)
        {
            List<string> textLines = new List<string>();
            // Only direct children count. Text of deeper elements is merged into their parent's
            // Value, and an element without children yields an empty list.
            foreach (XElement textLineElement in xElement.Elements())
            {
                textLines.Add(textLineElement.Value.Trim());
            }

            PluginContext.Log.Info(JsonConvert.SerializeObject(textLines, Formatting.Indented));
            return textLines;
        }
    }
}
