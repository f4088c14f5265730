/*
 * Pairs an app string with an args string as settable properties.
 */
namespace Demo.AppCode
{
    class Executable
    {
        public string app { get; set; }
        public string args { get; set; }
    }
}
