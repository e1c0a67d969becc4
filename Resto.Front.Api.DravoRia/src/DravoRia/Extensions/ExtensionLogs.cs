/*
 * Extension methods on ILog that prefix each message with the caller's file name, line and member
 * name, and append optional data as indented JSON. Each public method picks a log level and a body
 * format. BaseMessage builds the location prefix, Serialize and Message format the payload, and
 * LogMessage joins prefix and body with " :: " before handing the text to the chosen ILog method.
 * Start and finish entries go to Info, and the Debug methods go to Info, Warn or Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.DravoRia.Extensions
{
    internal static class ExtensionLogs
    {
        private const string StartFunction = "Start";
        private const string FinishFunction = "Finish";
        
        /// <summary>
        /// Shared by every call: reference loops are skipped instead of throwing, output is
        /// indented, and enums are written as their names instead of numbers.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = new List<JsonConverter>(1) { new StringEnumConverter() }
        };
        
        /// <summary>
        /// The caller attributes are filled in at the call site, so callers pass only text and
        /// data. Passing them explicitly overrides the reported location.
        /// </summary>
        public static void StartMethod(this ILog log,
                                       string text = "",
                                       object data = null,
                                       [CallerMemberName] string functionName = "",
                                       [CallerLineNumber] long lineNumber = 0,
                                       [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber,filename), Message(StartFunction, text, data), log.Info);

        /// <summary>
        /// Mirrors StartMethod with the Finish label, so a pair of calls brackets a method's work
        /// in the log.
        /// </summary>
        public static void FinishMethod(this ILog log,
                                        string text = "",
                                        object data = null,
                                        [CallerMemberName] string functionName = "",
                                        [CallerLineNumber] long lineNumber = 0,
                                        [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber,filename), Message(FinishFunction, text, data), log.Info);
        
        /// <summary>
        /// Unlike the Start/Finish form, the body is the text, a colon and the JSON with no type
        /// name, e.g. "loaded:" followed by a newline and the object.
        /// </summary>
        public static void DebugInfo(this ILog log,
                                     string text = "",
                                     object data = null,
                                     [CallerMemberName] string functionName = "",
                                     [CallerLineNumber] long lineNumber = 0,
                                     [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber, filename), text + ":" + Serialize(data), log.Info);
        
        /// <summary>
        /// Same body as DebugInfo, written at Warn level.
        /// </summary>
        public static void DebugWarn(this ILog log,
                                     string text = "",
                                     object data = null,
                                     [CallerMemberName] string functionName = "",
                                     [CallerLineNumber] long lineNumber = 0,
                                     [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber, filename), text + ":" + Serialize(data), log.Warn);

        /// <summary>
        /// An Exception argument binds to this overload rather than the object one, because it is
        /// the more specific match. Only the first inner exception's message is added, not deeper
        /// levels.
        /// </summary>
        public static void DebugError(this ILog log,
                                      string text,
                                      Exception ex,
                                      [CallerMemberName] string functionName = "",
                                      [CallerLineNumber] long lineNumber = 0,
                                      [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber, filename), text + 
                                                                        ": ERROR: " +
                                                                        ex.Message +
                                                                        Environment.NewLine + 
                                                                        ex.InnerException?.Message +
                                                                        Environment.NewLine +
                                                                        " StackTrace: " +
                                                                        ex?.StackTrace, log.Error);
        
        public static void DebugError(this ILog log,
                                      string errorText = "",
                                      object data = null,
                                      [CallerMemberName] string functionName = "",
                                      [CallerLineNumber] long lineNumber = 0,
                                      [CallerFilePath] string filename = "") =>
            LogMessage(BaseMessage(functionName, lineNumber, filename), errorText +
                                                 ": ERROR: " +
                                                 errorText + 
                                                 ":" + 
                                                 Serialize(data), log.Error);
        
        /// <summary>
        /// Null data gives an empty string. Otherwise the JSON starts on a new line so it sits
        /// below the header.
        /// </summary>
        private static string Serialize(object data) =>
            data == null 
                ? string.Empty 
                : "\n" + JsonConvert.SerializeObject(data, _jsonSerializerSettings);

        /// <summary>
        /// A null delegate means nothing is logged and no exception is raised.
        /// </summary>
        private static void LogMessage(string baseMessage, string content, Action<string> logMethod) =>
            logMethod?.Invoke(baseMessage + " :: " + content);

        private static string BaseMessage(string functionName, long lineNumber, string filename) =>
            $"(File: {Path.GetFileName(filename)}, line {lineNumber}), Function:: {functionName}";
        
        /// <summary>
        /// With data, its runtime type name comes before the JSON. StartMethod("go") without data
        /// gives "Start:: go: ".
        /// </summary>
        private static string Message(string function, string text, object data)
        {
            var dataText = string.Empty;
            
            if (data != null)
                dataText = $"{data.GetType()} is:{Serialize(data)}";

            return $"{function}:: {text}: {dataText}";
        }
    }
}
