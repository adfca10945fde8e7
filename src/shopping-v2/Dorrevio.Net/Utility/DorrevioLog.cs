/*
 * Configures log4net for the entry assembly's repository, either from an XML file or with a
 * console appender that writes to stderr.
 */
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        private static Hierarchy Repository => (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());

        public static void InitLog(String config)
        {
            XmlConfigurator.Configure(Repository, new FileInfo(config));
        }

        public static void InitConsole(Level level)
        {
            var console = new ConsoleAppender { Name = "console", Target = ConsoleAppender.ConsoleError,
                Threshold = level, Layout = new PatternLayout("%-5level %message%newline") };
            console.ActivateOptions();
            // Removing an appender of the same name first means a second call replaces the
            // appender instead of doubling the output; Configured marks the repository as set up
            // without a file.
            Repository.Root.RemoveAppender(console.Name);
            Repository.Root.AddAppender(console);
            Repository.Configured = true;
        }
    }
}
