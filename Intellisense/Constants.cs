/*
 * Regular expression patterns and their group names for finding start tags, attributes, end tags,
 * XML declarations, comments and CDATA sections in XML that may still be half typed.
 */
namespace Intellisense
{
	internal static class Constants
	{
		internal static readonly string StartElementTagPattern = "<";
		/// <summary>
		/// Alternatives are tried in order; the third accepts unclosed quoted values and an empty
		/// closeTag, so a tag that is still being typed still matches.
		/// </summary>
		internal static readonly string StartElementPattern
			= @"<\s*>" //間違った空要素
			+ @"|<\s+" //間違った空要素
			+ @"|<(?<taskname>\w+)\s*(?<propertiesText>(\w+\s*=*\s*(("".*?"")|("".*))*\s*)*)(?<closeTag>(/>|>)*)"; //問題なさそうな要素
		internal static readonly string StartElementPatternTaskNameGroupName = "taskname";
		internal static readonly string StartElementPatternPropertiesTextGroupName = "propertiesText";
		internal static readonly string StartElementPatternCloseTagGroupName = "closeTag";
		internal static readonly string AttributesPattern
			= @"(?<propertyName>\w+)\s*=*\s*(("".*?"")|("".*))*";
		internal static readonly string AttributesPatternPropertyNameGroupName = "propertyName";
		/// <summary>
		/// {0} takes an element name, or \w* to match any end tag.
		/// </summary>
		internal static readonly string EndElementPattern = @"</{0}\s*>*";
		internal static readonly string XmlDeclarationPattern = @"<\?\bxml\b\s*(\w+\s*=\s*"".*?""\s*)*\?>"; //属性の値の.+だと?>を飛び越えてしまう
		internal static readonly string CommentPattern= "(<!--.*?(-->))|(<!--.*)";
		internal static readonly string CDATAPattern = @"<!\[\bCDATA\b\[((.*?\]\s*?\]\s*>)|(.*))";
		internal static readonly string PropertyPattern = @"\w+\s*=*\s*((\x22.*?\x22)|(\x22.*))*";
	}
}
