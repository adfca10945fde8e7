/*
 * Declares the command-line switches that CommandLineParser binds to Options, and the RunMode
 * values Program derives from the dryrun, force and interactive flags.
 */
using CommandLine;

namespace Dorrevio.Service.DataEraser
{
    /// <summary>
    /// Program picks exactly one mode; interactive prompts, dryrun makes no changes, and forced
    /// runs without confirmation.
    /// </summary>
    public enum RunMode { interactive, dryrun, forced }

    class Options
    {
        /// <summary>
        /// Matched against item IDs in DataEraser.Run; everything sorted before the matching ID is
        /// skipped.
        /// </summary>
        [Option('S', "skip-to", Required = false,
          HelpText = "Skip everything up to a given agent id, e.g. for testing")]
        public int? SkipTo{get; set;}

        [Option('L', "limit", Required = false,
          HelpText = "Process at most N items")]
        public int?   Limit{get; set;}


        /// <summary>
        /// Kept as text so suffixes like k, m or g can be converted to bytes by DataEraser.
        /// </summary>
        [Option('Z', "skip-over-size", Required = false,
          HelpText = "Skip containers >size (accepts k/m/g suffix)")]
        public String   MaxSize {get; set;}

        [Option('c', "conf", Required=false, HelpText = "Configuration file path (default ~/.config/cbu/dataeraser.yaml).")]
        public String ConfigName {get; set;}

        /// <summary>
        /// Kept as text; Program parses it and rejects non-integers and values above 20.
        /// </summary>
        [Option('w', "wait", Required = false,
          HelpText = "Wait N seconds before executing (default 5 , max 20)")]
        public String   WaitOnExecution {get; set;}

        /// <summary>
        /// Setting this with --dryrun or --force is rejected as conflicting.
        /// </summary>
        [Option('i', "interactive", Required = false, Default=false,
          HelpText = "Prompt before running. This is the default.")]
        public Boolean  Interactive {get; set;}

        [Option('n', "dryrun", Required = false, Default = false,
          HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun {get; set;}

        [Option('f', "force", Required = false, Default = false,
          HelpText = "Don't prompt for confirmation")]
        public Boolean  Force {get; set;}


        [Option('v', "verbose", Required = false, Default=false, HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public Boolean  Verbose {get; set;}

        [Option('D', "debug", Required = false, Default=false, HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public Boolean  Debug {get; set;}

    }
    
}
