using NLog;
using NLog.Config;
using NLog.Targets;

namespace EFUtilities
{
    /// <summary>
    /// The library's one logger; EFLogInit sets NLog up in code, so no NLog.config file is needed.
    /// </summary>
    public static class EFLogger
    {
        public static Logger log = LogManager.GetLogger("EFCrypto");

        /// <summary>
        /// Writes every level to EFCrypto.log beside the library (one file, appended to).
        /// </summary>
        public static void EFLogInit()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = "${basedir}/EFCrypto.log",
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message}"
            };
            config.AddRuleForAllLevels(file);
            LogManager.Configuration = config;
        }
    }
}
