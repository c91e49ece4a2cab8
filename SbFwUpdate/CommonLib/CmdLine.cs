using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommonLib
{
    /// <summary>
    /// A command line of "/Name value" switches. A switch followed by another switch, or by
    /// nothing, has no value; names ignore case. A path such as /tmp/fw.dfu is a value.
    /// </summary>
    public class CmdLine
    {
        private readonly Dictionary<string, string> _args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CmdLine(string[] cmdLineArgs)
        {
            for (var i = 0; i < cmdLineArgs.Length; i++)
            {
                if (!IsSwitch(cmdLineArgs[i]))
                    continue;

                var name = cmdLineArgs[i].Substring(1);
                _args[name] = (i + 1 < cmdLineArgs.Length && !IsSwitch(cmdLineArgs[i + 1])) ? cmdLineArgs[++i] : null;
            }
        }

        public bool HasArgument(string name) => _args.ContainsKey(name);

        /// <summary>
        /// The switch's value; null when the switch is missing or has none.
        /// </summary>
        public string GetArgument(string name) => _args.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// "/Name value", the value quoted when it holds white space; empty for an empty value.
        /// </summary>
        public static string CreateArgument(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value.Any(char.IsWhiteSpace) ? $"/{name} \"{value}\"" : $"/{name} {value}";
        }

        private static bool IsSwitch(string arg) => Regex.IsMatch(arg, @"^/[A-Za-z?]+$");
    }
}
