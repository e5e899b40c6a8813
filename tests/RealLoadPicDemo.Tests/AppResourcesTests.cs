/*
 * Checks, by reading the source files rather than running the window, that every
 * App.Current.Resources key named in MainWindow.xaml.cs is declared in App.xaml as a String
 * element. FindSourceFolder climbs from the test's build folder to the first folder holding
 * src/App.xaml, and the test then finds keys with a regex and gathers the x:Key attributes from
 * the XAML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RealLoadPicDemo.Tests
{
    public class AppResourcesTests
    {
        private static readonly XNamespace m_XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// The window reads its texts as strings through App.Current.Resources[...]; a key that
        /// App.xaml lacks makes Loaded, a message box or an event row throw.
        /// </summary>
        [Fact]
        public void EveryResourceKeyTheWindowReadsIsAStringInAppXaml()
        {
            string src = FindSourceFolder();
            string code = File.ReadAllText(Path.Combine(src, "MainWindow.xaml.cs"));
            // Only literal keys written as App.Current.Resources["Name"] with word characters are
            // found; a key built at run time or read another way is not checked.
            string[] usedKeys = Regex.Matches(code, @"App\.Current\.Resources\[""(\w+)""\]")
                .Select(m => m.Groups[1].Value).Distinct().ToArray();
            // ToDictionary throws if App.xaml declares the same x:Key twice anywhere in the
            // document, which fails the test before any assertion.
            var definedKeys = XDocument.Load(Path.Combine(src, "App.xaml")).Descendants()
                .Where(e => e.Attribute(m_XamlNamespace + "Key") != null)
                .ToDictionary(e => e.Attribute(m_XamlNamespace + "Key").Value, e => e.Name.LocalName);

            Assert.NotEmpty(usedKeys);
            foreach (string key in usedKeys)
            {
                Assert.True(definedKeys.ContainsKey(key), $"App.xaml has no resource {key}");
                Assert.Equal("String", definedKeys[key]);
            }
        }

        private static string FindSourceFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "App.xaml")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src");
        }
    }
}
