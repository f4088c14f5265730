/*
 * Holds one section, key and value triple of string properties.
 */
namespace Demo.AppCode
{
    public class inidata
    {
        public string Section { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
