using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace SetupBootstrapper.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// Every key that the code reads with GetString, and every status, error and message key
        /// that Setup and the packages hand to the windows, is in Resources.resx; Resources_jpn.resx
        /// has the same keys.
        /// </summary>
        [Fact]
        public void EveryKeyTheCodeUsesIsInTheResx()
        {
            // CodeBase, not Location: the runner may run a shadow copy
            string root = Path.GetDirectoryName(new System.Uri(typeof(ResourceTests).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(root, "Setup.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            string src = Path.Combine(root, "src");
            var keys = XDocument.Load(Path.Combine(src, "Resources", "Resources.resx")).Root
                .Elements("data").Select(d => (string)d.Attribute("name"));

            var texts = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .Select(File.ReadAllText).ToList();
            // the keys reach the windows through the methods and delegates with a status or error
            // parameter (statusUpdate, reportError, ... and any helper that forwards one) and events
            var forwarders = texts.SelectMany(t => Regex.Matches(t, @"\b(\w+)\((?:[^()]*,)?\s*string (?:status|error)\b").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct();
            var calls = new Regex(@"(?:\b(?:" + string.Join("|", forwarders) + @")|\?\.Invoke)\(([^;]*)");

            var used = new HashSet<string>();
            foreach (string text in texts)
            {
                foreach (Match m in Regex.Matches(text, "GetString\\(\"([^\"]+)\"\\)"))
                {
                    used.Add(m.Groups[1].Value);
                }
                // the word-like literals among the arguments of those calls
                foreach (Match call in calls.Matches(text))
                {
                    foreach (Match key in Regex.Matches(call.Groups[1].Value, "\"([A-Za-z]\\w*)\""))
                    {
                        used.Add(key.Groups[1].Value);
                    }
                }
            }

            Assert.True(used.IsSupersetOf(new[] { "btn_Next", "progrUpdate", "statDone", "prerun_failed", "msg_source_missing" }));
            Assert.Empty(used.Except(keys));

            // the Japanese set (language="jpn") has the same keys with the same placeholders
            Dictionary<string, string> Placeholders(string file) => XDocument.Load(Path.Combine(src, "Resources", file)).Root.Elements("data")
                .ToDictionary(d => (string)d.Attribute("name"), d => string.Join(",", Regex.Matches((string)d.Element("value"), @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v)));
            Assert.Equal(Placeholders("Resources.resx").OrderBy(p => p.Key), Placeholders("Resources_jpn.resx").OrderBy(p => p.Key));
        }
    }
}
