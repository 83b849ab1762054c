using NLog;
using NLog.Config;
using System.Reflection;
using System.Xml;

namespace BrivaVo.ConnectHub3.Core.Utility {
    public static class Log {
        public static Logger logger;
        static Log() {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("NLog.config", StringComparison.OrdinalIgnoreCase));
            if (resourceName != null) {
                using (var stream = assembly.GetManifestResourceStream(resourceName)) {
                    if (stream != null) {
                        using (var reader = XmlReader.Create(stream)) {
                            LogManager.Configuration = new XmlLoggingConfiguration(reader);
                            LogManager.Configuration.Variables["MyLevel"] = "Info";
                        }
                    }
                }
            }
            else {
#if DEBUG
                throw new FileNotFoundException("Log configuration file not found.");
#endif
            }
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
