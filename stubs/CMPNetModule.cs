// Stand-in for the PSP host's module base (namespace CMPNetModule). The PSP is a PDM server that
// cannot run here, so this file holds only what InventorUtils uses: the attributes that expose a
// plug-in to the host, and the base class through which the host hands the plug-in its values.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CMPNetModule
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PSPClassAttribute : Attribute
    {
        public PSPClassAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PSPMethodAttribute : Attribute
    {
        public PSPMethodAttribute(string description)
        {
        }
    }

    /// <summary>
    /// Holds what the host knows: named values (such as DTY:CONTAINER0, the current document's
    /// path) and named maps of strings, both filled in by the host.
    /// </summary>
    public class CCustomerNetModuleBase
    {
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, string>> Maps = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Replaces each #(...) in the text: #(Map KeysAsCsv NAME) and #(Map ValuesAsCsv NAME) give
        /// that map's keys or values, each quoted, joined by ", "; any other #(NAME) gives the named
        /// value. An unknown name or map gives an empty string.
        /// </summary>
        public string Substitute(string text)
        {
            if (text.IndexOf("#(") < 0)
                return text;
            return Regex.Replace(text, @"#\(([^)]*)\)", delegate(Match match) { return Resolve(match.Groups[1].Value); });
        }

        private string Resolve(string name)
        {
            string[] words = name.Split(new char[] { ' ' }, 3);
            if (words.Length == 3 && words[0] == "Map" && (words[1] == "KeysAsCsv" || words[1] == "ValuesAsCsv"))
            {
                Dictionary<string, string> map;
                if (!Maps.TryGetValue(words[2], out map))
                    return string.Empty;
                IEnumerable<string> items = words[1] == "KeysAsCsv" ? (IEnumerable<string>)map.Keys : map.Values;
                List<string> quoted = new List<string>();
                foreach (string item in items)
                    quoted.Add("\"" + item + "\"");
                return string.Join(", ", quoted.ToArray());
            }
            string value;
            return Values.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
