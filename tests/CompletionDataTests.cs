using CompletionData;
using System;
using System.Linq;
using System.Xml.Schema;
using Xunit;

namespace Tests
{
    // Runs against MSBuild's own schema, found through stubs/registry (MONO_REGISTRY_PATH).
    public class CompletionDataTests
    {
        [Fact]
        public void TopLevelOffersProjectAlone()
        {
            Assert.Equal(new[] { "Project" }, DataManager.GetTasks("/").Select(t => t.Name));
        }

        [Fact]
        public void TargetOffersEachTaskOnce()
        {
            var names = DataManager.GetTasks("/Project/Target").Select(t => t.Name).ToList();
            Assert.Contains("Copy", names);
            Assert.Contains("Exec", names);
            Assert.Contains("Message", names);
            Assert.Equal(names.Count, names.Distinct().Count());
        }

        [Fact]
        public void ItemGroupOffersItems()
        {
            var names = DataManager.GetTasks("/Project/ItemGroup").Select(t => t.Name).ToList();
            Assert.Contains("Compile", names);
            Assert.Contains("Reference", names);
        }

        [Fact]
        public void TaskAttributesAreFoundInAnyCase()
        {
            var props = DataManager.GetProperties("/Project/Target", "copy");
            Assert.Contains(props, p => p.Name == "SourceFiles");
            Assert.Equal(XmlSchemaUse.Optional, props.Single(p => p.Name == "Condition").Use);
        }

        [Fact]
        public void UnknownTaskPathOrKey()
        {
            Assert.Empty(DataManager.GetProperties("/Project/Target", "NoSuchTask"));
            Assert.Null(DataManager.GetTasks("/Project/NoSuchElement"));
            Assert.Throws<ArgumentNullException>(() => DataManager.GetTasks(" "));
        }
    }
}
