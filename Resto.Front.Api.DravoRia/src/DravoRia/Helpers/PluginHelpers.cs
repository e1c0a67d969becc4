/*
 * Returns the text inside the first angle-bracket pair of a name, e.g. "<Pay>b__3_0" becomes
 * "Pay". Names without brackets come back unchanged.
 */
using System.Text.RegularExpressions;

namespace Resto.Front.Api.DravoRia.Helpers
{
    internal static class PluginHelpers
    {
        private static string Pattern => "<(.*?)>";
        
        internal static string GetMethodName(this string funcName)
        {
            var name = funcName;
            var match = Regex.Match(name, Pattern);
            if (match.Success)
                name = match.Groups[1].Value;

            return name;
        }
    }
}
