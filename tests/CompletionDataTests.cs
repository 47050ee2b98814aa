/*
 * Checks that DataManager answers completion queries from the MSBuild schema: the element names
 * allowed under an XPath, and the attributes of a named element, including lookups that fail. One
 * test calls MSBuildXmlSchema.GetDescendantElement on a small inline schema to show how element
 * references and substitution groups are resolved. Another repeats the lookups in a fresh
 * AppDomain that points at an empty registry directory.
 */
using CompletionData;
using System;
using System.IO;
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
            // A task that the schema allows by more than one route must still appear once.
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
            // The lowercase "copy" still finds Copy, so the element name is matched without regard
            // to case.
            var props = DataManager.GetProperties("/Project/Target", "copy");
            Assert.Contains(props, p => p.Name == "SourceFiles");
            Assert.Equal(XmlSchemaUse.Optional, props.Single(p => p.Name == "Condition").Use);
        }

        [Fact]
        public void UnknownTaskPathOrKey()
        {
            // An unknown element gives an empty attribute list, an unknown path gives null rather
            // than an empty list, and a blank path throws.
            Assert.Empty(DataManager.GetProperties("/Project/Target", "NoSuchTask"));
            Assert.Null(DataManager.GetTasks("/Project/NoSuchElement"));
            Assert.Throws<ArgumentNullException>(() => DataManager.GetTasks(" "));
        }

        [Fact]
        public void ReferencedElementStandsUnlessAbstract()
        {
            // Project refers to PropertyGroup and to the abstract Task, and Copy is declared as a
            // substitute for Task.
            const string xsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">"
                + "<xs:element name=\"Project\"><xs:complexType><xs:choice maxOccurs=\"unbounded\">"
                + "<xs:element ref=\"PropertyGroup\"/><xs:element ref=\"Task\"/></xs:choice></xs:complexType></xs:element>"
                + "<xs:element name=\"PropertyGroup\"/><xs:element name=\"Task\" abstract=\"true\"/>"
                + "<xs:element name=\"Copy\" substitutionGroup=\"Task\"/></xs:schema>";
            var schema = XmlSchema.Read(new StringReader(xsd), null);
            var set = new XmlSchemaSet();
            set.Add(schema);
            // Compiling the set resolves the ref and substitutionGroup links that the walk relies
            // on.
            set.Compile();
            var project = schema.Elements.Values.Cast<XmlSchemaElement>().First(e => e.Name == "Project");
            var names = MSBuildXmlSchema.GetDescendantElement(schema, project, new[] { "Project" }).Select(e => e.Name);
            // PropertyGroup is kept as referenced, while the abstract Task is replaced by Copy, in
            // that order.
            Assert.Equal(new[] { "PropertyGroup", "Copy" }, names);
        }

        // With no MSBuild entry in the registry there is no schema, and so no data to offer.
        [Fact]
        public void NoRegistryEntryGivesNoData()
        {
            // A new, empty temporary directory serves as a registry that has no MSBuild entry.
            var registry = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var stub = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            // The new domain starts with its own empty static state, so DataManager there reads
            // the registry path set just above.
            var domain = AppDomain.CreateDomain("NoRegistryEntry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(() =>
                {
                    Assert.Null(DataManager.GetTasks("/Project"));
                    Assert.Empty(DataManager.GetProperties("/Project/Target", "Copy"));
                });
            }
            finally
            {
                // The domain is unloaded before the variable is restored and the directory
                // deleted, so later tests see the stub registry again.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", stub);
                Directory.Delete(registry, true);
            }
        }
    }
}
