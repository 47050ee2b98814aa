using System.Collections.Generic;

namespace CompletionData {
    /// <summary>
    /// タスク情報を提供するクラス
    /// </summary>
    public class TaskInfo {
        /// <summary>
        /// タスク名
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// プロパティリスト
        /// </summary>
        public List<PropertyInfo> Properties { get; internal set; }
    }
}
