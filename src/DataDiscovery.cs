/*
 * Compiles one regex for each distinct pattern name found across a profile's templates, tags and
 * patterns, and records every template that lists that name. Discover then counts each regex's
 * matches in a text and reports only the patterns that matched. The first pattern seen with a name
 * supplies its expression and scores, and later ones with that name only add their template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SharePointClassifier;
using XMLManager;

namespace DDEngine
{
    /// <summary>The pattern engine: finds a profile's patterns in a document's text.</summary>
    public class DataDiscovery : IDisposable
    {
        private class Entry
        {
            public Pattern Pattern;
            public Regex Expression;
            public List<string> Templates = new List<string>();
        }

        private readonly Dictionary<string, Entry> m_Patterns = new Dictionary<string, Entry>();

        public DataDiscovery(Profile profile)
        {
            foreach (Template template in profile.Templates.TemplateList)
            {
                foreach (Tag tag in template.Tags.TagList)
                {
                    foreach (Pattern pattern in tag.Patterns.PatternList)
                    {
                        Entry entry;
                        if (!m_Patterns.TryGetValue(pattern.Name, out entry))
                        {
                            // An invalid expression makes the Regex constructor throw
                            // ArgumentException, so the whole engine fails to build.
                            entry = new Entry { Pattern = pattern, Expression = new Regex(pattern.Expression) };
                            m_Patterns.Add(pattern.Name, entry);
                        }
                        if (!entry.Templates.Contains(template.Name))
                        {
                            entry.Templates.Add(template.Name);
                        }
                    }
                }
            }
        }

        /// <summary>One finding for each pattern that occurs in the text, with how often it occurs.</summary>
        public List<PatternSPDDC> Discover(string text)
        {
            // Matches counts non-overlapping matches. For example, an entry in templates A and B
            // whose regex matches three times gives Count 3 and TemplateNames "A,B". After Dispose
            // the list is empty.
            return m_Patterns.Values.Select(e => new PatternSPDDC
            {
                Name = e.Pattern.Name,
                RiskLevel = e.Pattern.RiskLevel,
                Confidence = e.Pattern.Confidence,
                Monetary = e.Pattern.Monetary,
                Count = e.Expression.Matches(text).Count,
                TemplateNames = string.Join(",", e.Templates)
            }).Where(p => p.Count > 0).ToList();
        }

        public void Dispose()
        {
            m_Patterns.Clear();
        }
    }
}
