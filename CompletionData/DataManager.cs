/*
 * Builds and caches completion data from the MSBuild common-types schema. The static constructor
 * finds the .xsd path in the registry. GetTasks then turns a slash-separated element path into the
 * elements allowed under it, each as a TaskInfo whose attributes become PropertyInfo entries.
 * Results are kept in tasksCache under the exact key string passed, so later calls return the same
 * lists. A cache miss re-reads and compiles the schema file through GetXmlSchema, and a path that
 * yields nothing is not cached, so it is searched again on every call.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace CompletionData {
    /// <summary>
    /// ライブラリのデータを提供するクラス
    /// </summary>
    public static class DataManager {
        /// <summary>
        /// キャッシュデータ
        /// </summary>
        private static Dictionary<string, List<TaskInfo>> tasksCache = new Dictionary<string, List<TaskInfo>>();

        /// <summary>
        /// スキーマデータのファイルパス
        /// </summary>
        private static string schemaFilePath = null;

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static DataManager() {
            // The schema path comes from the registry once; if that lookup returns null or the file
            // cannot be read, there is no schema, and every later lookup gives no data.
            schemaFilePath = GetMSBuildSchemaFilePath();
            // The root is the first entry of the compiled schema's Elements table, and only it is
            // stored under "/", so GetTasks("/") returns one TaskInfo for the root rather than its
            // children.
            XmlSchemaElement rootSchemaElem = GetRootXmlSchemaElement();
            if(rootSchemaElem != null) MakeCacheData("/", new List<XmlSchemaElement>() { rootSchemaElem });
        }

        /// <summary>
        /// タスク情報を取得する
        /// </summary>
        /// <param name="key"></param>
        /// <param name="taskName"></param>
        /// <returns></returns>
        public static TaskInfo GetTask(string key, string taskName) {
            // Both arguments must be non-blank; null, empty or whitespace throws
            // ArgumentNullException.
            if(string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException();
            if(string.IsNullOrWhiteSpace(taskName)) throw new ArgumentNullException();
            List<TaskInfo> tasks = GetTasks(key);
            if(tasks == null || tasks.Count <= 0) return null;
            // Matching ignores case under the current culture, so "target" finds a task named
            // "Target"; the first match wins and no match gives null.
            return tasks.Find(t => string.Equals(t.Name, taskName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// プロパティ情報を取得する
        /// </summary>
        /// <param name="key"></param>
        /// <param name="taskName"></param>
        /// <returns></returns>
        public static List<PropertyInfo> GetProperties(string key, string taskName) {
            if(string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException();
            if(string.IsNullOrWhiteSpace(taskName)) throw new ArgumentNullException();
            TaskInfo task = GetTask(key, taskName);
            List<PropertyInfo> result = new List<PropertyInfo>();
            // An unknown task gives a new empty list; a known one gives the Properties list held
            // in the cache itself, so a caller that changes it changes what later calls return.
            if(task == null) return result;
            return task.Properties;
        }

        /// <summary>
        /// タスク情報リストを取得する
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static List<TaskInfo> GetTasks(string key) {
            // A null key throws from Dictionary.ContainsKey; keys compare exactly, so
            // "Project/Target" and "/Project/Target/" resolve to the same elements but fill
            // separate entries.
            if(tasksCache.ContainsKey(key)) return tasksCache[key];
            else {
                MakeCacheData(key);
                // MakeCacheData adds nothing when the path has no child elements, so this second
                // lookup misses and null is returned.
                if(tasksCache.ContainsKey(key)) return tasksCache[key];
                else return null;
            }
        }

        /// <summary>
        /// キャッシュデータを作成する
        /// </summary>
        /// <param name="key"></param>
        private static void MakeCacheData(string key) {
            if(string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException();
            if(tasksCache.ContainsKey(key)) return;
            List<XmlSchemaElement> schemaElems = FindXmlSchemaElements(key);
            if(schemaElems == null || schemaElems.Count <= 0) return;
            MakeCacheData(key, schemaElems);
        }

        /// <summary>
        /// キャッシュデータを作成する
        /// </summary>
        /// <param name="key"></param>
        /// <param name="elems"></param>
        private static void MakeCacheData(string key, List<XmlSchemaElement> elems) {
            if(string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException();
            if(elems == null || elems.Count <= 0) throw new ArgumentNullException();
            List<TaskInfo> tasks = new List<TaskInfo>();
            // Each element becomes one TaskInfo in list order, named by its Name; an element with
            // a simple type or no attributes still appears, with an empty property list.
            foreach(XmlSchemaElement elem in elems) {
                List<XmlSchemaAttribute> attrs = GetAttributes(elem);
                List<PropertyInfo> props = new List<PropertyInfo>();
                if(attrs != null) {
                    attrs.ForEach(attr => {
                        PropertyInfo prop = new PropertyInfo();
                        prop.Name = attr.Name;
                        // Use copies the attribute's XmlSchemaUse value, such as Required or
                        // Optional, unchanged.
                        prop.Use = attr.Use;
                        props.Add(prop);
                    });
                }
                TaskInfo task = new TaskInfo();
                task.Name = elem.Name;
                task.Properties = props;
                tasks.Add(task);
            }
            // Add throws on an existing key; the constructor calls this overload once on an empty
            // cache, and the other caller checks the key first.
            tasksCache.Add(key, tasks);
        }

        /// <summary>
        /// XML スキーマ情報を取得する
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static List<XmlSchemaElement> FindXmlSchemaElements(string key) {
            if(string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException();
            // Leading and trailing spaces and slashes are dropped before splitting, so "
            // /Project/Target/ " gives the keys "Project" and "Target".
            key = key.Trim(' ', '/');
            string[] keys = key.Split('/');
            if(keys.Length <= 0) {
                return null;
            }
            XmlSchema schema = GetXmlSchema(schemaFilePath);
            if(schema == null) return null;
            XmlSchemaElement rootSchemaElem = GetRootXmlSchemaElement();
            // A first key equal to the root's own name stays on the root, so "Project/Target" and
            // plain "Target" both reach a Target element directly under a root named Project.
            return MSBuildXmlSchema.GetDescendantElement(schema, rootSchemaElem, keys);
        }

        /// <summary>
        /// ルートのスキーマ要素を取得する
        /// </summary>
        /// <returns></returns>
        private static XmlSchemaElement GetRootXmlSchemaElement() {
            XmlSchema schema = GetXmlSchema(schemaFilePath);
            if(schema == null) return null;
            var enu = schema.Elements.Values.GetEnumerator();
            XmlSchemaElement rootSchemaElem = null;
            // Only the first table entry is taken; an empty table or a non-element entry gives
            // null.
            if(enu.MoveNext()) rootSchemaElem = enu.Current as XmlSchemaElement;
            return rootSchemaElem;
        }

        /// <summary>
        /// スキーマ要素の属性リストを取得する
        /// </summary>
        /// <param name="elem"></param>
        /// <returns></returns>
        private static List<XmlSchemaAttribute> GetAttributes(XmlSchemaElement elem) {
            if(elem == null) throw new ArgumentNullException();
            // A simple type carries no attributes, so null is returned and the task gets no
            // properties.
            XmlSchemaComplexType complexTypeInfo = elem.ElementSchemaType as XmlSchemaComplexType;
            if(complexTypeInfo == null) return null;
            List<XmlSchemaAttribute> attrs = new List<XmlSchemaAttribute>();
            // AttributeUses holds the compiled attributes of the type and its base types.
            foreach(XmlSchemaAttribute attr in complexTypeInfo.AttributeUses.Values) attrs.Add(attr);
            return attrs;
        }

        /// <summary>
        /// スキーマ情報を取得する
        /// </summary>
        /// <param name="schemaFilePath"></param>
        /// <returns></returns>
        private static XmlSchema GetXmlSchema(string schemaFilePath) {
            // No path, or a file that cannot be read, gives no schema.
            if(string.IsNullOrWhiteSpace(schemaFilePath)) return null;
            try {
                using(XmlTextReader reader = new XmlTextReader(schemaFilePath)) {
                    // A null resolver keeps the reader from fetching external resources the file
                    // refers to.
                    reader.XmlResolver = null;
                    // With no validation handler, read and compile errors throw
                    // XmlSchemaException, which the catch turns into null.
                    XmlSchema readSchema = XmlSchema.Read(reader, null);
                    XmlSchemaSet schemaSet = new XmlSchemaSet();
                    schemaSet.Add(readSchema);
                    // Compiling fills the post-compilation members both classes read, such as
                    // Elements, ElementSchemaType, AttributeUses and ContentTypeParticle; without
                    // it they stay empty.
                    schemaSet.Compile();
                    return readSchema;
                }
            } catch(Exception e) when(e is IOException || e is UnauthorizedAccessException || e is XmlException || e is XmlSchemaException) {
                return null;
            }
        }

        /// <summary>
        /// MSBuild のスキーマファイルパスを取得する
        /// </summary>
        /// <returns></returns>
        private static string GetMSBuildSchemaFilePath() {
            // Only the 4.0 tools version key under HKEY_LOCAL_MACHINE is read; a missing key or
            // value gives a null path and so no schema.
            RegistryKey root = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\MSBuild\ToolsVersions\4.0");
            if(root == null) return null;
            object val = root.GetValue("MSBuildToolsPath");
            root.Close();
            if(val == null) return null;
            string path = val.ToString();
            // For a tools path such as C:\Tools\ the result is
            // C:\Tools\MSBuild\Microsoft.Build.CommonTypes.xsd.
            return Path.Combine(path, "MSBuild", "Microsoft.Build.CommonTypes.xsd");
        }

    }
}
