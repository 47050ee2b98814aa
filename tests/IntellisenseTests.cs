/*
 * Checks, for text that ends at the caret, whether DisplayManager and SelectedDataGetter agree
 * that completion shows. Where it does, the tests check what SelectedTaskInfo reports: the element
 * name being typed, its parent XPath and the attributes already set.
 */
using Intellisense;
using Xunit;

namespace Tests
{
    public class IntellisenseTests
    {
        const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
        const string InTarget = Declaration + "<Project>\n  <Target Name=\"Build\">\n    ";

        // The editor passes the text up to the caret, with the caret at its end.
        static SelectedTaskInfo Select(string text) => SelectedDataGetter.GetSelectedTaskInfo(text, text.Length);

        /// <summary>
        /// The first case lacks the XML declaration that every passing case begins with, and the
        /// others put the caret inside a comment, inside CDATA, after a closed start tag, or inside
        /// an attribute value.
        /// </summary>
        [Theory]
        [InlineData("<Project>\n  <")]
        [InlineData(Declaration + "<Project>\n  <!-- <Co")]
        [InlineData(Declaration + "<Project>\n  <![CDATA[ <Co")]
        [InlineData(InTarget + "<Copy SourceFiles=\"a\">")]
        [InlineData(InTarget + "<Copy SourceFiles=\"a")]
        public void NoCompletion(string text)
        {
            Assert.False(DisplayManager.IsDisplay(text, text.Length));
            Assert.Null(Select(text));
        }

        [Theory]
        [InlineData(InTarget + "<", "")]
        [InlineData(InTarget + "<Co", "Co")]
        public void ElementBeingTypedHasItsParentPath(string text, string taskName)
        {
            Assert.True(DisplayManager.IsDisplay(text, text.Length));
            var info = Select(text);
            Assert.Equal(taskName, info.TaskName);
            Assert.Equal("/Project/Target", info.ParentXPath);
        }

        [Fact]
        public void TagAtTopHasRootPath()
        {
            // A tag opened with no enclosing element has "/" as its parent path.
            Assert.Equal("/", Select(Declaration + "<").ParentXPath);
        }

        [Fact]
        public void AttributesAlreadySetAreListed()
        {
            var info = Select(InTarget + "<Copy SourceFiles=\"a\" ");
            Assert.Equal("Copy", info.TaskName);
            // Only attribute names are reported, and the value "a" is not.
            Assert.Equal(new[] { "SourceFiles" }, info.SettingProperties);
            Assert.Equal("/Project/Target", info.ParentXPath);
        }

        [Fact]
        public void ElementClosedBeforeCaretIsNotAParent()
        {
            // ItemGroup is both opened and closed before the caret, so the new tag's only parent
            // is Project.
            var text = Declaration + "<Project>\n  <ItemGroup>\n    <Compile Include=\"a.cs\" />\n  </ItemGroup>\n  <";
            Assert.Equal("/Project", Select(text).ParentXPath);
        }
    }
}
