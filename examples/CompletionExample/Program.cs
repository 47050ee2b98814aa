/*
 * Reads the project file named by the first argument and asks SelectedDataGetter what element is
 * being typed at the end of its text. It prints that element's name, its parent path and the
 * attributes already set. It then asks DataManager for the elements allowed under that parent
 * path. When an element name is present, it also prints that element's attributes, leaving out
 * those already written.
 */
using CompletionData;
using Intellisense;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CompletionExample
{
    /// <summary>
    /// Prints what completion offers at the end of an MSBuild project file: the file's text stands
    /// for what the editor holds before the caret.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var text = File.ReadAllText(args[0]);
            var selected = SelectedDataGetter.GetSelectedTaskInfo(text, text.Length);
            if (selected == null)
            {
                Console.WriteLine("No completion shows here.");
                return;
            }
            Console.WriteLine("Element: " + selected.TaskName);
            Console.WriteLine("ParentXPath: " + selected.ParentXPath);
            Console.WriteLine("Set attributes: " + string.Join(", ", selected.SettingProperties));

            // GetTasks returns null for a path the schema does not know, so an empty list is
            // printed in that case.
            var tasks = DataManager.GetTasks(selected.ParentXPath) ?? new List<TaskInfo>();
            Console.WriteLine("Elements: " + string.Join(", ", tasks.Select(t => t.Name)));
            // An empty name means only "<" has been typed, so there is no element whose attributes
            // could be listed.
            if (!string.IsNullOrEmpty(selected.TaskName))
            {
                var properties = DataManager.GetProperties(selected.ParentXPath, selected.TaskName);
                // Except drops the attributes already written and also collapses any repeated
                // names.
                Console.WriteLine("Attributes: " + string.Join(", ", properties.Select(p => p.Name).Except(selected.SettingProperties)));
            }
        }
    }
}
