/*
 * Entry point: parses options, sets up logging, takes an application lock, loads the YAML
 * configuration and runs DataEraser with the chosen mode, wait, size limit, limit and skip-to.
 * Option values pass through static fields filled by ParseOptions before Main uses them. Any
 * failure exits with status 1, and the finally block releases the lock thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using CommandLine;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.ExternalAPIs.Rackspace;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Utility;
using LogLevel = log4net.Core.Level;

namespace Dorrevio.Service.DataEraser
{
    class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));

        private static String _mConfigName = null;
        private static Boolean _mVerbose = false;  // Log Level 1
        private static Boolean _mDebug = false;    // Log Level 2
       
        static RunMode _mMode=RunMode.interactive;
        static int _mWaitSecondsBeforeExecution;
        static Options _mOptions;
        
        /// <summary>
        /// Invalid values (missing config file, non-numeric or over-limit wait, conflicting mode
        /// flags) end the process with status 1 immediately.
        /// </summary>
        private static void ParseOptions(Options _opts)
        {
            _mOptions=_opts;
            _mConfigName = _opts.ConfigName;

			if (!String.IsNullOrEmpty(_mConfigName) && !File.Exists(_mConfigName))
			{
				log.Fatal("Config file not found: " + _mConfigName);
				Environment.Exit(1);
			}

            // Without --wait the text "5" is parsed, giving the five-second default.
            var wait_seconds=_opts.WaitOnExecution ?? "5";
            if (!Int32.TryParse(wait_seconds, out _mWaitSecondsBeforeExecution))
            {
                log.Fatal("Invalid wait seconds : " + wait_seconds);
                Environment.Exit(1);
            }

            var max_wait_sec = 20;
            if (_mWaitSecondsBeforeExecution > max_wait_sec)
            {
                log.Fatal($"Max. wait seconds limit is {max_wait_sec} only.");                
                Environment.Exit(1); 
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // Counts how many mode flags are set; e.g. --dryrun --force gives 2 and is refused.
            var boolflags=(new Boolean[] {_opts.DryRun, _opts.Force, _opts.Interactive}).Count(o => o);
            if (boolflags>1) {
                var msg = "Conflicting options. Specify only one of " +
                    "--dryrun, --force, or --interactive. " +
                    "--interactive is the default.";
                Console.Error.WriteLine(msg);
                Environment.Exit(1);
            } else {
                if (_opts.DryRun) {
                    _mMode = RunMode.dryrun;
                }
                else if (_opts.Interactive) {
                    _mMode = RunMode.interactive;
                }
                else if (_opts.Force) {
                    _mMode = RunMode.forced;
                }
                else {
                    _mMode = RunMode.interactive;
                }
            }
            
            if (_mDebug)
            {
                Console.WriteLine($"Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode} Wait Seconds : {_mWaitSecondsBeforeExecution}");
            }
        }

        private static void ParseError(IEnumerable<CommandLine.Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        private static void ParseArguments(string[] _args)
        {
            Parser.Default.ParseArguments<Options>(_args)
                .WithParsed<Options>(ParseOptions)
                .WithNotParsed<Options>(ParseError);
        }

        public static Thread singleton;
        static void Main(string[] _args)
        {
            try
            {
                var service_name="dataeraser";
                // Console logging starts at Warn so option-parsing failures are visible before the
                // log configuration is loaded.
                DorrevioLog.InitConsole(LogLevel.Warn);
                ParseArguments(_args);

                DorrevioLog.InitLog(DorrevioUtil.GetLogConfig(service_name, multi_account: false));
                // Debug takes precedence over verbose when both are given.
                DorrevioLog.InitConsole(_mDebug ? LogLevel.Debug : _mVerbose ? LogLevel.Info : LogLevel.Warn);
                // The lock thread is started before any work; the finally block below signals it
                // to release and joins it.
                singleton = DorrevioUtil.ApplicationLock(service_name);
                singleton.Start();
                
                // An explicit --conf path overrides the default application config location.
                YamlConfManager.LoadYamlConfiguration(_mConfigName ?? DorrevioUtil.GetAppConfig(service_name, multi_account: false));
                log4net.GlobalContext.Properties["_Environment"] = YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");

                new DataEraser(_mWaitSecondsBeforeExecution, _mMode, _mOptions.MaxSize)
                    .Run(_mOptions.Limit, _mOptions.SkipTo);
                return;
            }
            catch (UserAborted ex) {
                // our prompt already wrote to the console; just exit
                log.Info(ex.Message);
                Console.Error.WriteLine(ex.Message);
                Environment.Exit(1);
                return;
            }
            catch (Exception ex)
            {
                log.Fatal("Unhandled exception: ", ex);
                Environment.Exit(1);
            }
            finally 
            {
                // The flag is set before joining, so the lock thread can finish and Join returns,
                // on success, abort or failure alike.
                DorrevioUtil._mSingletonRelease = true;
                if (singleton != null) {
                    singleton.Join();
                }
            }
        }
    }
}
