/*
 * Scans the app's C# and XAML sources for every string key they read. It then loads each
 * language's StringResource XAML as plain XML and checks that it holds all those keys, with the
 * same placeholders as English. The language list is parsed from the LGArr initializer in
 * App.xaml.cs.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Mono has no WPF XAML reader, so each language dictionary is read as XML and held against
    /// every string key that the app's code and XAML read.
    /// </summary>
    public class LanguageDictionaryTests
    {
        /// <summary>
        /// Climbs five levels from the test assembly's folder, then goes into DRATARO/src.
        /// </summary>
        private static readonly string Source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LanguageDictionaryTests).Assembly.Location),
            "..", "..", "..", "..", "..", "DRATARO", "src"));

        [Fact]
        public void EveryLanguageHoldsEveryKeyTheAppReads()
        {
            var code = Directory.GetFiles(Source, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
            var views = Directory.GetFiles(Source, "*.xaml", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
            // Keys come from FindResource("X") and getString("X") in code and from {StaticResource
            // X} or {DynamicResource X} in XAML. Keys starting with Style_ are left out.
            var keys = code.SelectMany(text => Regex.Matches(text, "(?:FindResource|getString)\\(\"([A-Za-z0-9_]+)\"\\)").Cast<Match>())
                .Concat(views.SelectMany(text => Regex.Matches(text, "\\{(?:Static|Dynamic)Resource ([A-Za-z0-9_]+)\\}").Cast<Match>()))
                .Select(match => match.Groups[1].Value).Where(key => !key.StartsWith("Style_"))
                // GroupSettingWindow lists the groups Group_0 to Group_20.
                .Concat(Enumerable.Range(0, 21).Select(group => "Group_" + group)).Distinct().ToList();
            // A known key must be found, so a wrong Source path or pattern cannot pass with an
            // empty key list.
            Assert.Contains("Setting_SynTime_Success", keys);

            // Takes the text inside the braces of "LGArr = {…}", splits it on commas, and trims
            // spaces and quotes from each culture name.
            var languages = Regex.Match(File.ReadAllText(Path.Combine(Source, "App.xaml.cs")), "LGArr = \\{([^}]*)\\}").Groups[1].Value
                .Split(',').Select(item => item.Trim().Trim('"')).ToList();
            Assert.Equal(8, languages.Count);
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            var english = Dictionary(Path.Combine(Source, "Resources", "StringResource.en-US.xaml"), xaml);
            foreach (string language in languages)
            {
                var strings = Dictionary(Path.Combine(Source, "Resources", "StringResource." + language + ".xaml"), xaml);
                var missing = keys.Where(key => !strings.ContainsKey(key)).ToList();
                // This runs before the placeholder loop, which indexes strings[key] and would
                // otherwise throw without naming the missing keys.
                Assert.True(missing.Count == 0, language + " lacks " + string.Join(", ", missing));
                // Placeholders match English, so string.Format gets what it fills in.
                foreach (string key in keys)
                    Assert.True(Placeholders(strings[key]) == Placeholders(english[key]), language + " " + key);
                // Each translated dictionary must differ from English in this string, which
                // catches English text copied in unchanged.
                if (language != "en-US") Assert.NotEqual(english["Main_TipBox_IsClose"], strings["Main_TipBox_IsClose"]);
            }
            Assert.Contains("Source=\"Resources/StringResource.en-US.xaml\"", File.ReadAllText(Path.Combine(Source, "App.xaml")));
        }

        private static System.Collections.Generic.Dictionary<string, string> Dictionary(string path, XNamespace xaml)
        {
            // Maps each top-level element's x:Key to its text. ToDictionary throws on a repeated
            // key.
            return XDocument.Load(path).Root.Elements().ToDictionary(item => (string)item.Attribute(xaml + "Key"), item => item.Value);
        }

        private static string Placeholders(string text)
        {
            // Builds a sorted list of single-digit tokens with repeats kept: "{1} of {0}" gives
            // "{0},{1}". Word order may differ between languages, but the set of tokens may not.
            return string.Join(",", Regex.Matches(text, "\\{\\d\\}").Cast<Match>().Select(match => match.Value).OrderBy(value => value));
        }
    }
}
