using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Img2CPC.Parser
{
    // Command line parser. A switch is /name, -name or --name, the name made of letters only,
    // optionally followed by =value or :value (/w=16, /c:64). A bare switch takes the plain
    // token right after it as its value, and "true" when there is none. Every other token,
    // such as /c80 or a path like /home/me/hero.png, is an unnamed value.
    class Arguments
    {
        private static Regex _switchRegex = new Regex(@"^(--|-|/)([A-Za-z]+)([=:](.*))?$");

        private Dictionary<string, string> _parameters = new Dictionary<string, string>();
        private List<string> _unnamedValues = new List<string>();

        public Arguments(string[] args)
        {
            string bareSwitch = null;

            foreach (string arg in args)
            {
                Match m = _switchRegex.Match(arg);

                if (m.Success)
                {
                    bareSwitch = null;

                    if (m.Groups[3].Success)
                    {
                        _parameters[m.Groups[2].Value] = m.Groups[4].Value;
                    }
                    else
                    {
                        bareSwitch = m.Groups[2].Value;
                        _parameters[bareSwitch] = "true";
                    }
                }
                else if (bareSwitch != null)
                {
                    _parameters[bareSwitch] = arg;
                    bareSwitch = null;
                }
                else
                {
                    _unnamedValues.Add(arg);
                }
            }
        }

        // Null for a switch that was not given.
        public string this[string name]
        {
            get
            {
                string value;

                return _parameters.TryGetValue(name, out value) ? value : null;
            }
        }

        public List<string> UnnamedValues
        {
            get { return _unnamedValues; }
        }
    }
}
