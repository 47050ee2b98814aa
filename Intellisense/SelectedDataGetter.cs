/*
 * Builds the SelectedTaskInfo that completion should describe. GetSelectedTaskInfo first asks
 * DisplayManager whether to show anything. GetMatchedTasks then collects each start tag not lying
 * inside a comment or CDATA section, with a span from its start tag to its end tag. It also adds
 * an empty-named entry when the text ends in a bare '<'. The last entry is chosen, and its
 * ParentXPath is assembled from earlier entries whose spans enclose it. All span tests use one
 * rule: a range lies fully inside another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intellisense
{
    public static class SelectedDataGetter
    {
        #region public
        /// <summary>
        /// The chosen entry is simply the last in the list; currentPosition only feeds the
        /// IsDisplay check. Returns null when nothing should be shown or no tag is found.
        /// </summary>
        public static SelectedTaskInfo GetSelectedTaskInfo(string target, int currentPosition)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();

            var shouldDisplay = DisplayManager.IsDisplay(target, currentPosition);
            if (!shouldDisplay) return null;

            var matchedTasks = GetMatchedTasks(target);
            if (matchedTasks == null || matchedTasks.Count <= 0) return null;
            else
            {
                var result = matchedTasks[matchedTasks.Count - 1];
                // With one entry the path is "/". Otherwise it starts empty and gains "/Name" for
                // each enclosing entry in list order, which is document order. Project [0,100),
                // Target [10,90) and Copy [20,30) give "/Project/Target" for Copy; with none
                // enclosing, it stays empty.
                var parentTaskName = "/";
                if (matchedTasks.Count > 1) parentTaskName = "";
                for (int i = 0; i < matchedTasks.Count - 1; i++)
                {
                    var ancestor = matchedTasks[i];
                    var ancestorStartPosition = ancestor.TextSpan.StartPosition;
                    var ancestorEndpPosition = ancestor.TextSpan.EndPosition;
                    var taskStartPosition = result.TextSpan.StartPosition;
                    var taskEndpPosition = result.TextSpan.EndPosition;
                    // An ancestor must contain both the start (start <= s < end) and the end
                    // (start < e <= end) of the chosen span.
                    if (ancestorStartPosition <= taskStartPosition
                        && taskStartPosition < ancestorEndpPosition)
                    {
                        if(ancestorStartPosition <taskEndpPosition 
                            && taskEndpPosition <= ancestorEndpPosition)
                            parentTaskName = parentTaskName + "/" + ancestor.TaskName;
                    }
                }
                result.ParentXPath = parentTaskName;
                return result;
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Returns entries in document order, with the optional bare '&lt;' entry appended last,
        /// which makes it the one GetSelectedTaskInfo picks.
        /// </summary>
        private static List<SelectedTaskInfo> GetMatchedTasks(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            var matchedTasks = MSBuildMatch.GetMatches(target, Constants.StartElementPattern, 0);
            // true limits these to comments and CDATA, which are used to skip start tags and end
            // tags.
            var excludeSpans = GetExcludeSpan(target, true);
            var lastTagStartPosition = target.Length;
            // Passing target.Length as the caret means this matches only when the final character
            // of the text is '<'.
            var lastStartTagMatch = MSBuildMatch.FindLastMatch(target, Constants.StartElementTagPattern, lastTagStartPosition);
            SelectedTaskInfo lastTag = null;
            if (lastStartTagMatch != null)
            {
                //outOfFormat
                var tagSpan = new TextSpan
                {
                    StartPosition = lastStartTagMatch.Index,
                    EndPosition = lastStartTagMatch.Index + lastStartTagMatch.Value.Length
                };

                //matcheTasksに含まれているタスクであるか判定。
                var isMatchedTask = false;
                if (matchedTasks != null && matchedTasks.Count > 0)
                {
                    foreach (Match task in matchedTasks)
                    {
                        var taskSpan = new TextSpan
                        {
                            StartPosition = task.Index,
                            EndPosition = task.Index + task.Value.Length
                        };
                        // The trailing '<' belongs to a recognized tag when its one-character span
                        // lies fully inside that tag's span.
                        if (taskSpan.StartPosition <= tagSpan.StartPosition
                            && tagSpan.StartPosition < taskSpan.EndPosition)
                        {
                            if (taskSpan.StartPosition < tagSpan.EndPosition
                                && tagSpan.EndPosition <= taskSpan.EndPosition)
                                isMatchedTask = true;
                        }
                        if (isMatchedTask) break;
                    }
                }
                //含まれていない場合はexcludeSpan内に進む
                if (!isMatchedTask)
                {
                    //excludeSpansの中から、含まれているか検索。
                    //含まれていなければ、TextSpanのリストにこのタグを空要素として、リストに加える！
                    var newExcludeSpans = GetExcludeSpan(target, false);
                    // This wider set also holds end tags and XML declarations. The empty entry is
                    // only created when at least one such span exists and none of them encloses
                    // the '<'.
                    if (newExcludeSpans != null && newExcludeSpans.Count > 0)
                    {
                        var isExists = newExcludeSpans.Exists(exclude =>
                        {
                            var excludeStartPosition = exclude.StartPosition;
                            var excludeEndpPosition = exclude.EndPosition;
                            var taskStartPosition = tagSpan.StartPosition;
                            var taskEndpPosition = tagSpan.EndPosition;
                            if (excludeStartPosition <= taskStartPosition
                                && taskStartPosition < excludeEndpPosition)
                            {
                                if (excludeStartPosition < taskEndpPosition
                                    && taskEndpPosition <= excludeEndpPosition)
                                    return true;
                            }
                            return false;
                        });
                        if (!isExists)
                        {
                            // This entry stands for a '<' with no name typed yet, so it has no
                            // task name and no properties.
                            lastTag = new SelectedTaskInfo();//空要素にしているから空を設定。
                            lastTag.TaskName = "";
                            lastTag.TextSpan = tagSpan;
                            lastTag.SettingProperties = new List<string>();
                        }
                    }
                }
            }

            //inOfFormat
            var results = new List<SelectedTaskInfo>();
            // Start tags lying fully inside a comment or CDATA section are skipped.
            foreach (Match task in matchedTasks)
            {
                var isInExcludeSpan = false;
                var matchedSpan = new TextSpan
                {
                    StartPosition = task.Index,
                    EndPosition = task.Index + task.Value.Length
                };
                if (excludeSpans != null && excludeSpans.Count > 0)
                {
                    isInExcludeSpan = excludeSpans.Exists(exclude =>
                    {
                        var excludeStartPosition = exclude.StartPosition;
                        var excludeEndpPosition = exclude.EndPosition;
                        var taskStartPosition = matchedSpan.StartPosition;
                        var taskEndpPosition = matchedSpan.EndPosition;
                        if (excludeStartPosition <= taskStartPosition
                            && taskStartPosition < excludeEndpPosition)
                        {
                            if (excludeStartPosition < taskEndpPosition
                                && taskEndpPosition <= excludeEndpPosition)
                                return true;
                        }
                        return false;
                    });
                }

                if (isInExcludeSpan) continue;

                var taskName = task.Groups[Constants.StartElementPatternTaskNameGroupName].Value;
                var closeTag = task.Groups[Constants.StartElementPatternCloseTagGroupName].Value;
                var tagEndPosition = 0;
                // Only a plain '>' opens an element with content, so the span extends to its end
                // tag, or to the end of the text when none is found. '/>' or a missing close keeps
                // just the start tag.
                if (closeTag == ">")
                {
                    var endTagSpan = GetEndElementSpan(target, taskName, matchedSpan.StartPosition, excludeSpans);
                    //ここでヌルだとnullのテキストが挿入される要因にもなる。
                    if (endTagSpan == null) tagEndPosition = target.Length;
                    else tagEndPosition = endTagSpan.EndPosition;
                }
                else tagEndPosition = matchedSpan.EndPosition;

                var properties = task.Groups[Constants.StartElementPatternPropertiesTextGroupName].Value;
                var settingProperties = new List<string>();
                // Without attribute text the list stays empty instead of going through
                // GetPropertyNames.
                if (!string.IsNullOrWhiteSpace(properties)) settingProperties = GetPropertyNames(properties);
                var selectedTaskInfo = new SelectedTaskInfo();
                selectedTaskInfo.SettingProperties = settingProperties;
                selectedTaskInfo.TaskName = taskName;
                selectedTaskInfo.TextSpan = new TextSpan
                {
                    StartPosition = matchedSpan.StartPosition,
                    EndPosition = tagEndPosition
                };
                results.Add(selectedTaskInfo);
            }
            if (lastTag != null) results.Add(lastTag);
            return results;
        }

        /// <summary>
        /// Comments and CDATA are always included; when isStartElementPattern is false, end tags
        /// and XML declarations are added too. The list may be empty but is never null.
        /// </summary>
        private static List<TextSpan> GetExcludeSpan(string target, bool isStartElementPattern)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            var results = new List<TextSpan>();
            var comments = MSBuildMatch.GetMatchedSpans(target, Constants.CommentPattern);
            if (comments != null && comments.Count > 0) results.AddRange(comments);
            var cdatas = MSBuildMatch.GetMatchedSpans(target, Constants.CDATAPattern);
            if (cdatas != null && cdatas.Count > 0) results.AddRange(cdatas);
            if (!isStartElementPattern)
            {
                var endTags = MSBuildMatch.GetMatchedSpans(target, string.Format(Constants.EndElementPattern, @"\w*"));
                if (endTags != null && endTags.Count > 0) results.AddRange(endTags);
                var xmlDecs = MSBuildMatch.GetMatchedSpans(target, Constants.XmlDeclarationPattern);
                if (xmlDecs != null && xmlDecs.Count > 0) results.AddRange(xmlDecs);
            }
            return results;
        }

        /// <summary>
        /// Collects the name group of each attribute match: A="x" B gives A and B. Returns null
        /// when nothing matches.
        /// </summary>
        private static List<string> GetPropertyNames(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            var results = new List<string>();
            var properties = MSBuildMatch.GetMatches(target, Constants.AttributesPattern, 0);
            if (properties == null || properties.Count <= 0) return null;
            else
            {
                foreach (Match property in properties)
                {
                    var propertyName = property.Groups[Constants.AttributesPatternPropertyNameGroupName].Value;
                    if (!string.IsNullOrWhiteSpace(propertyName)) results.Add(propertyName);
                }
                return results;
            }
        }

        /// <summary>
        /// Scans from the start tag's position and returns the first end tag with that name that is
        /// not fully inside an excluded span, or null.
        /// </summary>
        private static TextSpan GetEndElementSpan(string target, string taskName,int startElementPosition, List<TextSpan> excludeSpans)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException();
            if (string.IsNullOrWhiteSpace(taskName)) throw new ArgumentNullException();

            // taskName comes from the \w+ name group, so inserting it into the pattern adds no
            // regex syntax.
            var endElementMatches = MSBuildMatch.GetMatches(target, string.Format(Constants.EndElementPattern, taskName), startElementPosition);
            if (endElementMatches == null || endElementMatches.Count <= 0) return null;
            else
            {
                Match endTagMatch = null;
                foreach (Match endElementMatch in endElementMatches)
                {
                    var endElementSpan = new TextSpan
                    {
                        StartPosition = endElementMatch.Index,
                        EndPosition = endElementMatch.Index + endElementMatch.Value.Length
                    };

                    var checkExclude = false;
                    if (excludeSpans != null && excludeSpans.Count > 0)
                        checkExclude = excludeSpans.Exists(exclude =>
                        {
                            var excludeStartPosition = exclude.StartPosition;
                            var excludeEndpPosition = exclude.EndPosition;
                            var taskStartPosition = endElementSpan.StartPosition;
                            var taskEndpPosition = endElementSpan.EndPosition;
                            if (excludeStartPosition <= taskStartPosition
                                && taskStartPosition < excludeEndpPosition)
                            {
                                if (excludeStartPosition < taskEndpPosition
                                    && taskEndpPosition <= excludeEndpPosition)
                                    return true;
                            }
                            return false;
                        });

                    if (!checkExclude)
                    {
                        endTagMatch = endElementMatch;
                        break;
                    }
                }
                if (endTagMatch == null) return null;
                return new TextSpan
                {
                    StartPosition = endTagMatch.Index,
                    EndPosition = endTagMatch.Index + endTagMatch.Value.Length
                };
            }
        }
        #endregion
    }

    /// <summary>
    /// Result of GetSelectedTaskInfo: the tag name, the attribute names already written, the span
    /// from start tag to end tag, and the slash-separated names of enclosing elements. Setters are
    /// internal, so only this assembly fills it.
    /// </summary>
    public class SelectedTaskInfo
    {
        public string TaskName { get; internal set; }
        public List<string> SettingProperties { get; internal set; }
        public TextSpan TextSpan { get; internal set; }
        public string ParentXPath { get; internal set; }
    }
}
