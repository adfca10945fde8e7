/*
 * Helpers for the command-line program: exit codes for parse errors, config and log file paths, a
 * single-instance lock and a yes/no prompt.
 */
using CommandLine;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DorrevioUtil));

        public static volatile Boolean _mSingletonRelease = false;

        public static void ParseError(IEnumerable<Error> _errs)
        {
            // Help and version requests exit with 0; any other parse error exits with 1.
            Environment.Exit(_errs.All(e => e is HelpRequestedError || e is VersionRequestedError) ? 0 : 1);
        }

        public static String GetAppConfig(String name, Boolean multi_account)
        {
            // The path is <home>/.config/cbu/<name>.yaml.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cbu", name + ".yaml");
        }

        public static String GetLogConfig(String name, Boolean multi_account)
        {
            return Path.Combine(AppContext.BaseDirectory, name + ".log4net.config");
        }

        public static Thread ApplicationLock(String name)
        {
            // The caller must start the returned thread. It holds <temp>/<name>.lock, opened with
            // no sharing, until _mSingletonRelease is set, so a second instance fails to open the
            // file and exits with 1.
            return new Thread(() => {
                try {
                    using var lock_file = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    while (!_mSingletonRelease) Thread.Sleep(100);
                } catch (IOException) {
                    log.Fatal($"{name} is already running");
                    Environment.Exit(1);
                }
            });
        }

        public static Boolean confirm(String prompt)
        {
            Console.Write(prompt + " [y/N] ");
            // End of input gives null, which counts as no; only "y" or "yes", in any case and
            // trimmed, count as yes.
            var answer = Console.ReadLine()?.Trim().ToLower();
            return answer == "y" || answer == "yes";
        }
    }
}
