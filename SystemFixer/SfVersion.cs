using System.Reflection;
using System.Text.RegularExpressions;

namespace SystemFixer
{
    public static class SfVersion
    {
        private static string _cached;

        /// <summary>
        /// Taken from a trailing "v" plus dotted digits in the assembly name, e.g. "Foo_V1.2" →
        /// "v1.2". The value is empty if there is no match, and it is cached after the first read.
        /// </summary>
        public static string Display
        {
            get
            {
                if (_cached != null) return _cached;
                try
                {
                    var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                    var m = Regex.Match(assemblyName ?? "", @"v(\d+(?:\.\d+)*)$", RegexOptions.IgnoreCase);
                    _cached = m.Success ? "v" + m.Groups[1].Value : "";
                }
                catch
                {
                    _cached = "";
                }
                return _cached;
            }
        }
    }
}
