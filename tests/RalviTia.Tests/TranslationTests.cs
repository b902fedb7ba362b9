/*
 * Checks that every translation key the source asks for through GetTranslation with a literal
 * argument has non-blank text in the dictionary of each language LanguageHelper lists. It finds
 * the src tree from the build output, harvests keys by regex, then compares each language's x:Key
 * set against them.
 */
using RalviTia.common;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RalviTia.Tests
{
    public class TranslationTests
    {
        [Fact]
        public void EveryLanguageHasADictionaryWithEveryKeyTheCodeAsksFor()
        {
            var src = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs one parent folder at a time from the build output until it reaches the folder
            // that holds src/lang.
            while (!Directory.Exists(Path.Combine(src.FullName, "src", "lang")))
            {
                src = src.Parent;
            }
            string srcPath = Path.Combine(src.FullName, "src");
            // Only calls whose argument is a single quoted word are matched; keys passed as
            // variables are not collected.
            var keys = Directory.GetFiles(srcPath, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "GetTranslation\\(\"(\\w+)\"\\)").Select(m => m.Groups[1].Value))
                .Distinct().ToList();
            // Ensures the scan found keys at all, so the per-language check cannot pass on an
            // empty list.
            Assert.Contains("086", keys);

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (string code in LanguageHelper.Instance().GetLanguageList().Keys)
            {
                string file = Path.Combine(srcPath, "lang", code + ".xaml");
                Assert.True(File.Exists(file), "no dictionary for " + code);
                // Entries with blank text are excluded, so an empty placeholder counts as missing.
                var present = XDocument.Load(file).Root.Elements()
                    .Where(e => !string.IsNullOrWhiteSpace(e.Value))
                    .Select(e => (string)e.Attribute(x + "Key")).ToHashSet();
                var missing = keys.Where(k => !present.Contains(k)).ToList();
                Assert.True(missing.Count == 0, $"{code}.xaml lacks {string.Join(", ", missing)}");
            }
        }
    }
}
