/*
 * Loads a YAML document into a JObject-backed tree, writes it back out as YAML and checks it
 * against JSON schemas. File owns the current Tree, and its Reader, Writer and Validator each hold
 * a reference back to that same File, so they all work on whatever tree it has at the moment.
 * Reader.Read replaces the Tree object instead of filling it, so an ITree fetched before the call
 * keeps the old content. Read before calling GetElement, and call SetSchemata before Validate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace Mivavia.Fio
{
    public interface IFile
    {
        ITree Tree { get; }
        Reader Reader { get; }
        Writer Writer { get; }
        Validator Validator { get; }
    }

    /// <summary>
    /// A YAML file: its tree and the reader, writer and validator that work on it.
    /// </summary>
    public class File : IFile
    {
        /// <summary>
        /// The setter is internal so that Reader can swap in a freshly parsed tree.
        /// </summary>
        public ITree Tree { get; internal set; } = new Tree();
        public Reader Reader { get; }
        public Writer Writer { get; }
        public Validator Validator { get; }

        public File()
        {
            Reader = new Reader(this);
            Writer = new Writer(this);
            Validator = new Validator(this);
        }
    }

    /// <summary>
    /// Loads YAML (and so JSON) into the file's tree. Every scalar is read as a string; an empty
    /// value is null.
    /// </summary>
    public class Reader
    {
        private readonly File file;

        internal Reader(File file)
        {
            this.file = file;
        }

        public void Read(string path)
        {
            Read(System.IO.File.ReadAllBytes(path));
        }

        public void Read(byte[] content)
        {
            YamlStream stream = new YamlStream();
            stream.Load(new StreamReader(new MemoryStream(content)));
            // A stream with no documents gives an empty map. Only the first document is read. A
            // root that is a list or a scalar fails the JObject cast and throws.
            file.Tree = new Tree(stream.Documents.Count == 0 ? new JObject() : (JObject)ToToken(stream.Documents[0].RootNode));
        }

        private static JToken ToToken(YamlNode node)
        {
            switch (node)
            {
                case YamlMappingNode map:
                    // Each mapping key is cast to a scalar, so a key that is itself a list or map
                    // throws.
                    return new JObject(map.Children.Select(child => new JProperty(((YamlScalarNode)child.Key).Value, ToToken(child.Value))));
                case YamlSequenceNode list:
                    return new JArray(list.Children.Select(ToToken));
                // Only plain (unquoted) empty, "~" and "null" become null. For example, "a: ~"
                // gives null but "a: '~'" gives the string "~". Numbers and booleans stay strings,
                // so "port: 80" gives "80".
                case YamlScalarNode scalar when scalar.Style != ScalarStyle.Plain || !(scalar.Value is "" or "~" or "null"):
                    return new JValue(scalar.Value);
                default:
                    return JValue.CreateNull();
            }
        }
    }

    public class Writer
    {
        private readonly File file;

        internal Writer(File file)
        {
            this.file = file;
        }

        public void Write(string path)
        {
            Write(path, file.Tree);
        }

        /// <summary>
        /// Writes the tree as YAML, the only format there is.
        /// </summary>
        public void Write(string path, ITree tree, string format = "yaml")
        {
            using StreamWriter writer = new StreamWriter(path);
            // Quoting the necessary strings keeps a string such as "~" or "null" quoted, so the
            // Reader reads it back as that text and not as null.
            new SerializerBuilder().WithQuotingNecessaryStrings().Build().Serialize(writer, ToObject(tree.Map));
        }

        private static object ToObject(JToken token)
        {
            switch (token)
            {
                case JObject map:
                    return map.Properties().ToDictionary(property => property.Name, property => ToObject(property.Value));
                case JArray list:
                    return list.Select(ToObject).ToList();
                // A JSON null is written as a YAML null, which the Reader turns back into null.
                case JValue { Type: JTokenType.Null }:
                    return null;
                default:
                    // A non-string value, such as 3 or true set through Tree.SetElement, is
                    // written as its JSON text "3" or "true".
                    return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }
        }
    }

    public class Validator
    {
        private readonly File file;
        /// <summary>
        /// This starts empty, so Validate throws KeyNotFoundException for every key until
        /// SetSchemata is called.
        /// </summary>
        private Dictionary<string, JSchema> schemata = new Dictionary<string, JSchema>();

        internal Validator(File file)
        {
            this.file = file;
        }

        public void SetSchemata(Dictionary<string, JSchema> schemata)
        {
            // The caller's dictionary is kept by reference, so schemas added to it later are seen
            // by Validate.
            this.schemata = schemata;
        }

        public bool Validate(string key)
        {
            return file.Tree.Map.IsValid(schemata[key], out IList<string> errorMessages);
        }
    }
}
