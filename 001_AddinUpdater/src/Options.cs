using CommandLine;

namespace AddinUpdater
{
    public class Options
    {
        [Option(Required = true)]
        public string UpdateUri { get; set; }

        [Option(Required = true)]
        public string TempDir { get; set; }

        [Option(Required = true)]
        public string AddinDir { get; set; }

        /// <summary>
        /// Empty by default, so code reading it gets "" rather than null when no CAD path is given.
        /// </summary>
        [Option(Required = false, Default = "")]
        public string CadPath { get; set; }

        /// <summary>
        /// Left false unless the flag is passed; a switch takes no value.
        /// </summary>
        [Option(Required = false, Default = false)]
        public bool RestartCad { get; set; }

        /// <summary>
        /// Reads the add-in's --Name=value arguments, which only a case-insensitive parser accepts.
        /// Returns null when they cannot be read.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var parser = new Parser(settings => settings.CaseSensitive = false);
            return (parser.ParseArguments<Options>(args) as Parsed<Options>)?.Value;
        }
    }
}
