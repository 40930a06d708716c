/*
 * Holds command-line option values, with defaults for verbosity, generation and autostart.
 */
namespace TORDEVAN
{
    public class CommandLineOption
    {
        public string config { get; set; }
        public int verbose { get; set; } = 1;
        public OperatingMode mode { get; set; }
        public string generation { get; set; } = "";
        public bool autostart { get; set; } = true;
    }
}
