using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Solritro.Updater.Helpers
{
    /// <summary>
    /// Parses switches written as -name, --name or /name, each followed by =value, :value or a
    /// separate value argument. Keys ignore case, and the first occurrence of a key wins.
    /// </summary>
    public class CLIArgumentsReader
    {
        private StringDictionary Parameters;

        /// <summary>
        /// Receive the arguments from console input
        /// </summary>
        /// <param name="Args">CLI arguments</param>
        public CLIArgumentsReader(string[] Args)
        {
            Parameters = new StringDictionary();
            // Split is limited to 3 parts: "/user=bob" gives ["", "user", "bob"], "--install"
            // gives ["", "install"], and a plain "bob" stays ["bob"].
            Regex Splitter = new Regex(@"^-{1,2}|^/|=|:",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips one optional quote at each end: "'abc'" gives abc.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            // Valid parameters look like /param=value, -param=value or 
            // bare /param or -param (then value is set to true). 
            foreach (string Txt in Args)
            {
                // Look for new parameters 
                Parts = Splitter.Split(Txt, 3);

                // The part count tells the token kind: a value, a bare switch, or a switch with an
                // inline value.
                switch (Parts.Length)
                {
                    case 1:
                        // Found a value (for a named paramer that was read in last 
                        //      iteration)
                        if (Parameter != null)
                        {
                            // For a duplicate key the value is still consumed, then dropped.
                            if (!(Parameters.ContainsKey(Parameter)))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }

                            Parameter = null;
                        }

                        // Else ignore unknown values.. 
                        break;
                    // A switch right after another switch means the earlier one had no value, so
                    // the earlier one is stored as "true".
                    case 2:
                        // Parameter is bare; Assume a bool value has been intended
                        if (Parameter != null)
                        {
                            if (!(Parameters.ContainsKey(Parameter)))
                                Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];
                        break;
                    case 3:
                        // Check if the previous parameter was a boolean parameter

                        if (Parameter != null)
                        {
                            if (!(Parameters.ContainsKey(Parameter)))
                                Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",') 
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }

            // In case a parameter is still waiting 
            if (Parameter != null)
            {
                // A switch that ends the argument list is stored as "true".
                if (!(Parameters.ContainsKey(Parameter)))
                    Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists 

        public StringDictionary RawParameters => Parameters;

        /// <summary>
        /// Returns null for unknown keys. The lookup ignores case.
        /// </summary>
        public string this[string Param] => (Parameters[Param]);

        /// <summary>
        /// Falls back on replacement when the key is missing or its value is empty.
        /// </summary>
        public string TryGet(string param, string replacement)
        {
            string value = this[param];
            if (!String.IsNullOrEmpty(value)) return value;

            return replacement;
        }
    }
}
