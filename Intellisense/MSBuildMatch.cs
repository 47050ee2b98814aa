/*
 * Wrappers over Regex, each compiling with Singleline so '.' also matches newlines, and each
 * throwing ArgumentNullException when the text or pattern is null, empty or whitespace. GetMatches
 * is the common base. GetMatchedSpans turns its matches into TextSpan ranges. FindLastMatch, with
 * IsSelectedBetweenLastMatch built on it, tests whether a caret position falls within the final
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intellisense
{
    internal static class MSBuildMatch
    {

        #region internal
        /// <summary>
        /// Returns null, not an empty list, when nothing matches; each span ends one past the
        /// match's last character.
        /// </summary>
        internal static List<TextSpan> GetMatchedSpans(string target, string pattern)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(pattern)) throw new ArgumentNullException();
            var matches = GetMatches(target, pattern, 0);
            if (matches == null || matches.Count <= 0) return null;
            else
            {
                var results = new List<TextSpan>();
                foreach (Match m in matches)
                {
                    var span = new TextSpan
                    {
                        StartPosition = m.Index,
                        EndPosition = m.Index + m.Value.Length
                    };
                    results.Add(span);
                }
                return results;
            }
        }

        internal static bool IsExist(string target, string pattern)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(pattern)) throw new ArgumentNullException();
            var regex = new Regex(pattern, RegexOptions.Singleline);
            var matchResult = regex.Match(target);
            return matchResult.Success;
        }

        internal static bool IsSelectedBetweenLastMatch(string target ,string pattern, int currentPosition)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(pattern)) throw new ArgumentNullException();

            var result = false;
            var lastMatchingPattern = FindLastMatch(target, pattern, currentPosition);
            if (lastMatchingPattern != null) result = true;
            return result;
        }

        /// <summary>
        /// Only the final match in the whole text is checked, not the one nearest the caret. With
        /// matches at [0,5) and [10,15), caret 12 returns the second, but caret 3 returns null.
        /// </summary>
        internal static Match FindLastMatch(string target, string pattern, int currentPosition)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(pattern)) throw new ArgumentNullException();

            Match result = null;
            var matches = GetMatches(target, pattern, 0);
            if (matches != null && matches.Count > 0)
            {
                var lastMatch = matches[matches.Count - 1];
                var lastMatchStartPosition = lastMatch.Index;
                var lastMatchEndPosition = lastMatchStartPosition + lastMatch.Value.Length;
                // The start is excluded and the end included, so caret 10 misses a match starting
                // at 10, while caret 15 hits one ending at 15.
                if (lastMatchStartPosition < currentPosition && currentPosition <= lastMatchEndPosition)
                    result = lastMatch;
            }
            return result;
        }
        #endregion

        #region common
        /// <summary>
        /// startat makes the scan begin at that index; callers pass 0, except the end-tag search.
        /// </summary>
        internal static MatchCollection GetMatches(string target, string pattern, int startat)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(pattern)) throw new ArgumentNullException();
            var regex = new Regex(pattern, RegexOptions.Singleline);
            return regex.Matches(target, startat);
        }
        #endregion
    }
}
