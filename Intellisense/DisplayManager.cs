/*
 * Decides whether completion should show at a caret position, using MSBuildMatch, which looks only
 * at the last match of each pattern in the whole text. Text with no XML declaration never shows
 * anything. If the caret is in the last declaration, comment, CDATA section or end tag, the result
 * is false unless the text ends with '>'. Otherwise the last start tag around the caret decides. A
 * closed tag hides completion, while a missing name, no attributes, an attribute without '=' or a
 * caret past the last attribute shows it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intellisense
{
    public static class DisplayManager
    {
        /// <summary>
        /// currentPosition is the offset after the typed character; a match covers it when match
        /// start &lt; currentPosition &lt;= match end.
        /// </summary>
        public static bool IsDisplay(string target, int currentPosition)
        {
            if (string.IsNullOrWhiteSpace(target)) return false;
            else if (!MSBuildMatch.IsExist(target, Constants.XmlDeclarationPattern)) return false;

            if (MSBuildMatch.IsSelectedBetweenLastMatch(target, Constants.XmlDeclarationPattern, currentPosition))
            {
                if (target[target.Length - 1] != '>') return false;
            }
            if (MSBuildMatch.IsSelectedBetweenLastMatch(target, Constants.CommentPattern, currentPosition))
            {
                if (target[target.Length - 1] != '>') return false;
            }
            if (MSBuildMatch.IsSelectedBetweenLastMatch(target, Constants.CDATAPattern, currentPosition))
            {
                if (target[target.Length - 1] != '>') return false;
            }
            if (MSBuildMatch.IsSelectedBetweenLastMatch(target,string.Format(Constants.EndElementPattern, @"\w*"), currentPosition))
            {
                if (target[target.Length - 1] != '>') return false;
            }
            
            var lastStartElementMatch = MSBuildMatch.FindLastMatch(target, Constants.StartElementPattern, currentPosition);
            if (lastStartElementMatch != null)
            {
                var closeTag = lastStartElementMatch.Groups[Constants.StartElementPatternCloseTagGroupName];
                if (closeTag.Value == "/>" || closeTag.Value == ">") return false;
                var taskName = lastStartElementMatch.Groups[Constants.StartElementPatternTaskNameGroupName];
                // The malformed alternatives, such as "< ", leave the name empty.
                if (string.IsNullOrWhiteSpace(taskName.Value))
                {
                    return true;
                }

                var propertiesText = lastStartElementMatch.Groups[Constants.StartElementPatternPropertiesTextGroupName];
                if (string.IsNullOrWhiteSpace(propertiesText.Value))
                {
                    return true;
                }

                var regex = new Regex(Constants.AttributesPattern, RegexOptions.Singleline);
                var propertyMatches = regex.Matches(propertiesText.Value);
                if (propertyMatches != null && propertyMatches.Count > 0)
                {
                    var lastPropertyMatch = propertyMatches[propertyMatches.Count - 1];

                    var propertyRegex = new Regex(Constants.PropertyPattern, RegexOptions.Singleline);
                    var innerPropertyMatches = propertyRegex.Matches(lastPropertyMatch.Value);
                    var lastInnerPropertyMatch = innerPropertyMatches[innerPropertyMatches.Count - 1];

                    // The last attribute has no '=' yet, so a name is still being entered.
                    if (!lastInnerPropertyMatch.Value.Contains('=')) return true;

                    // Indexes are relative to their parent match, so they are summed. For
                    // propertiesText A="x" at 10, the attribute ends at 15: a caret at 16, past
                    // the space, returns true, while a caret at 13, inside the quotes, falls
                    // through.
                    if (propertiesText.Index + lastPropertyMatch.Index + lastInnerPropertyMatch.Index + lastInnerPropertyMatch.Value.Length < currentPosition) return true;
                }
            }
            // The "<" pattern matches one character, so this holds only when the caret sits right
            // after the last '<' in the text.
            var lastStartTagMatch = MSBuildMatch.FindLastMatch(target, Constants.StartElementTagPattern, currentPosition);
            if (lastStartTagMatch != null) return true;
            return false;
        }
    }
}
