/*
 * Decides whether a file name passes the optional wildcard and regex filters. With neither filter
 * given every name passes; otherwise passing either one is enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalbeMex.Cli
{
    internal class FileRegexMatcher
    {
        private List<Regex> m_fileRegexes;

        public FileRegexMatcher(string filter, string regexFilter)
        {
            m_fileRegexes = [];

            if (filter != null)
            {
                // Only "*" becomes a wildcard: "*.mp3" escapes to "\*\.mp3" and turns into
                // "^.*\.mp3$", which must match the whole name, while "?" stays literal.
                m_fileRegexes.Add(new Regex("^" + Regex.Escape(filter).Replace("\\*", ".*") + "$"));
            }

            if (regexFilter != null)
            {
                // The regex filter is not anchored, so it matches anywhere in the name.
                m_fileRegexes.Add(new Regex(regexFilter));
            }
        }

        public bool Matches(string fileName)
        {
            return !m_fileRegexes.Any() || m_fileRegexes.Any(o => o.IsMatch(fileName));
        }
    }
}
