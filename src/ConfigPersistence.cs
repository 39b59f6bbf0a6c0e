/*
 * Parses INI-style config text into a set of section-qualified key names, with Key joining each
 * section and key. Blank lines, lines starting with '#', and lines with no usable '=' are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MagicStaffTweaker
{
    /// <summary>Small config.cfg helpers.</summary>
    public static class ConfigPersistence
    {
        public static string Key(string section, string key)
        {
            // Neither part can hold a newline because each comes from a single line, so section
            // "A" with key "B" gives "A\nB" and cannot clash with any other pair.
            return section + "\n" + key;
        }

        public static HashSet<string> ReadKeys(string text)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // Keys that appear before any [header] are grouped under the empty section.
            string section = string.Empty;
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        // Strips the brackets: "[General]" gives "General", and "[]" gives an
                        // empty section.
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    // A name is needed before '=', so "=x" is skipped and "a = b" records "a".
                    // Duplicate keys collapse in the set.
                    if (separator > 0)
                        keys.Add(Key(section, line.Substring(0, separator).Trim()));
                }
            }
            return keys;
        }
    }
}
