// Stand-in for Windows' WMI: a query reads the instances of its class (the word after FROM) from
// CLASS.txt in the folder that WMI_DIR names, Property=Value lines with a blank line between
// instances. A class with no file fails, as an unknown class does.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var cls = Regex.Match(query, @"\sFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var all = new ManagementObjectCollection();
            foreach (var block in Regex.Split(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("WMI_DIR"), cls + ".txt")), @"\n\s*\n"))
            {
                var instance = new ManagementBaseObject();
                foreach (Match m in Regex.Matches(block, @"^(\w+)=(.*?)\r?$", RegexOptions.Multiline))
                {
                    instance[m.Groups[1].Value] = m.Groups[2].Value;
                }
                all.Add(instance);
            }
            return all;
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>
    {
    }

    // WMI's property names take any case, and reading one the class lacks throws.
    public class ManagementBaseObject : Dictionary<string, object>
    {
        public ManagementBaseObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
