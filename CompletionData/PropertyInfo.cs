using System.Xml.Schema;

namespace CompletionData {
    /// <summary>
    /// プロパティ情報を提供するクラス
    /// </summary>
    public class PropertyInfo {
        /// <summary>
        /// プロパティ名
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// 属性使用可否
        /// </summary>
        public XmlSchemaUse Use { get; internal set; }
    }
}
