/*
 * Checks the tree, reader, writer and validator of Mivavia.Fio. Read parses text from memory into
 * a new File. The tests then probe dotted paths, where a bracketed number such as [1] selects a
 * list item. They also check key listing, how scalars read back after a write and reread, and
 * schema validation that answers rather than throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mivavia.Fio;
using Newtonsoft.Json.Schema;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The rules of Mivavia.Fio that every job rests on.
    /// </summary>
    public class FioTests
    {
        /// <summary>
        /// Reads from bytes, so no temporary file is needed. The tests pass both YAML and
        /// JSON-style flow text.
        /// </summary>
        private static IFile Read(string text)
        {
            IFile file = new Fio.File();
            file.Reader.Read(Encoding.UTF8.GetBytes(text));
            return file;
        }

        [Fact]
        public void PathsIndexListsAndMissingPathsGiveNullOrThrow()
        {
            ITree tree = Read("includes:\n  files:\n  - a: a.yaml\n  - b: b.yaml\n").Tree;
            // [1] selects the second list item, and b is the key of that one-entry map.
            Assert.Equal("b.yaml", tree.GetElement("includes.files.[1].b"));
            Assert.Equal("a.yaml", tree.GetSubTree("includes.files.[0]").GetElement("a"));
            // An out-of-range index or an absent key gives null from GetElement. GetSubTree throws
            // for an absent key, and GetSubTreeList throws for includes even though that key
            // exists.
            Assert.Null(tree.GetElement("includes.files.[5].a"));
            Assert.Null(tree.GetElement("nothing.here"));
            Assert.Throws<KeyNotFoundException>(() => tree.GetSubTree("nothing"));
            Assert.Throws<KeyNotFoundException>(() => tree.GetSubTreeList("includes"));
            // A subtree resolves the rest of the path relative to itself, even when that rest
            // starts with an index.
            Assert.Equal("b.yaml", tree.GetSubTree("includes.files").GetElement("[1].b"));
            // GetList on a map gives its keys.
            Assert.Equal(new object[] { "files" }, tree.GetList("includes"));

            // SetElement takes a key array as well as a dotted path, and creates the missing data
            // and web maps along the way.
            tree.SetElement(new[] { "data", "web", "package" }, "local/web:1.0.0");
            tree.SetElement("includes.files.[0].a", "c.yaml");
            Assert.Equal("local/web:1.0.0", tree.GetElement("data.web.package"));
            Assert.Equal("c.yaml", tree.GetElement("includes.files.[0].a"));
        }

        [Fact]
        public void GetAllKeysListsLeavesInFileOrderWithEmptyMapsListsAndNulls()
        {
            ITree tree = Read("web:\n  image: nginx\n  tag: \"1\"\ndata: {}\nnone:\nlist: []\nrun:\n- kubectl:\n    operation: apply\n").Tree;
            // Leaves are listed in file order. An empty map, an empty list and a null value each
            // count as a leaf under their own key, and the run list item adds an index segment.
            Assert.Equal(new[] { "web.image", "web.tag", "data", "none", "list", "run.[0].kubectl.operation" }, tree.GetAllKeys());
            // An empty map has no keys of its own.
            Assert.Empty(tree.GetSubTree("data").GetAllKeys());
        }

        [Fact]
        public void ScalarsReadAsStringsAndEmptyValuesAsNullThroughAWriteAndARead()
        {
            IFile file = Read("{'Username' : 'alice' , 'count': 3, 'on': true, 'empty': '', 'none': null}");
            // Numbers and booleans read as their string forms, such as 3 and true.
            Assert.Equal("3", file.Tree.GetElement("count"));
            Assert.Equal("true", file.Tree.GetElement("on"));
            // A boolean set in code also reads back as the string true after the round trip.
            file.Tree.SetElement("private", true);

            // GetTempFileName creates the file, which Write then fills. It is deleted right after
            // the reread.
            string path = Path.GetTempFileName();
            file.Writer.Write(path);
            IFile again = new Fio.File();
            again.Reader.Read(path);
            System.IO.File.Delete(path);
            Assert.Equal("alice", again.Tree.GetElement("Username"));
            // An empty string reads back as empty, while null reads back as null.
            Assert.Equal("", again.Tree.GetElement("empty"));
            Assert.Null(again.Tree.GetElement("none"));
            Assert.Equal("true", again.Tree.GetElement("private"));
        }

        [Fact]
        public void ValidateAnswersFalseForATreeTheSchemaRefuses()
        {
            IFile file = Read("apiversion: v1\nrun: nothing\n");
            // The tree lacks the required name and holds run as a string rather than an array.
            // Validate answers false instead of throwing.
            file.Validator.SetSchemata(new Dictionary<string, JSchema> { { "batch", JSchema.Parse("{'type': 'object', 'properties': {'run': {'type': ['array']},}, 'required': ['name'],}") } });
            Assert.False(file.Validator.Validate("batch"));
            // A second SetSchemata call replaces the first. Requiring only apiversion passes.
            file.Validator.SetSchemata(new Dictionary<string, JSchema> { { "batch", JSchema.Parse("{'required': ['apiversion']}") } });
            Assert.True(file.Validator.Validate("batch"));
        }
    }
}
