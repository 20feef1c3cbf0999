using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivavia.Fio
{
    /// <summary>
    /// A YAML or JSON document held as a JObject. Paths are dotted; a segment "[i]" indexes a list,
    /// for example "includes.files.[0]".
    /// </summary>
    public interface ITree
    {
        JObject Map { get; }
        dynamic GetElement(string path);
        void SetElement(string path, object value);
        void SetElement(string[] path, object value);
        ITree GetSubTree(string path);
        void SetSubTree(string path, ITree tree);
        Dictionary<int, ITree> GetSubTreeList(string path);
        IList<object> GetList(string path);
        void SetList(string path, IList<object> list);
        IList<string> GetAllKeys();
    }

    public class Tree : ITree
    {
        public JObject Map { get; }

        public Tree() : this(new JObject())
        {
        }

        public Tree(JObject map)
        {
            Map = map;
        }

        /// <summary>
        /// A scalar comes back as a string; a missing path or an empty value as null.
        /// </summary>
        public dynamic GetElement(string path)
        {
            return Text(Find(path));
        }

        public void SetElement(string path, object value)
        {
            SetElement(path.Split('.'), value);
        }

        /// <summary>
        /// Missing parent maps are created on the way.
        /// </summary>
        public void SetElement(string[] path, object value)
        {
            JToken token = Map;
            foreach (string segment in path.SkipLast(1))
            {
                JToken next = Child(token, segment);
                if (next is not JContainer)
                {
                    next = new JObject();
                    ((JObject)token)[segment] = next;
                }
                token = next;
            }
            JToken item = ToToken(value);
            if (token is JArray list && IsIndex(path[^1], out int index))
            {
                list[index] = item;
            }
            else
            {
                ((JObject)token)[path[^1]] = item;
            }
        }

        /// <summary>
        /// The map at path; a list comes back as a copy keyed "[0]", "[1]", …
        /// </summary>
        public ITree GetSubTree(string path)
        {
            switch (Find(path))
            {
                case JObject map:
                    return new Tree(map);
                case JArray list:
                    return new Tree(new JObject(list.Select((item, index) => new JProperty("[" + index + "]", item))));
                default:
                    throw new KeyNotFoundException("No map at " + path);
            }
        }

        /// <summary>
        /// Places a copy of the given tree, so later changes to either side stay apart.
        /// </summary>
        public void SetSubTree(string path, ITree tree)
        {
            SetElement(path, tree.Map);
        }

        public Dictionary<int, ITree> GetSubTreeList(string path)
        {
            Dictionary<int, ITree> maps = new Dictionary<int, ITree>();
            JArray list = FindList(path);
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index] is JObject map)
                {
                    maps.Add(index, new Tree(map));
                }
            }
            return maps;
        }

        /// <summary>
        /// Scalars come back as strings, maps as JObject; a map at path gives the names of its
        /// entries.
        /// </summary>
        public IList<object> GetList(string path)
        {
            if (Find(path) is JObject map)
            {
                return map.Properties().Select(property => (object)property.Name).ToList();
            }
            return FindList(path).Select(item => item is JValue ? Text(item) : (object)item).ToList();
        }

        public void SetList(string path, IList<object> list)
        {
            SetElement(path, new JArray(list.Select(ToToken)));
        }

        /// <summary>
        /// The dotted paths of all leaves in file order. An empty map, an empty list and a null
        /// count as leaves.
        /// </summary>
        public IList<string> GetAllKeys()
        {
            List<string> keys = new List<string>();
            Collect(Map, null, keys);
            return keys;
        }

        private static void Collect(JToken token, string prefix, List<string> keys)
        {
            if (!token.HasValues)
            {
                if (prefix != null)
                {
                    keys.Add(prefix);
                }
                return;
            }
            IEnumerable<(string Name, JToken Value)> children = token is JObject map
                ? map.Properties().Select(property => (property.Name, property.Value))
                : token.Children().Select((child, index) => ("[" + index + "]", child));
            foreach (var child in children)
            {
                Collect(child.Value, prefix == null ? child.Name : prefix + "." + child.Name, keys);
            }
        }

        private static JToken ToToken(object value)
        {
            return value is JToken token ? token.DeepClone() : value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        private static string Text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        private JToken Find(string path)
        {
            JToken token = Map;
            foreach (string segment in path.Split('.'))
            {
                token = Child(token, segment);
                if (token == null)
                {
                    return null;
                }
            }
            return token;
        }

        private JArray FindList(string path)
        {
            if (Find(path) is JArray list)
            {
                return list;
            }
            throw new KeyNotFoundException("No list at " + path);
        }

        private static JToken Child(JToken token, string segment)
        {
            if (token is JArray list && IsIndex(segment, out int index))
            {
                return index < list.Count ? list[index] : null;
            }
            return token is JObject map ? map[segment] : null;
        }

        private static bool IsIndex(string segment, out int index)
        {
            index = -1;
            return segment.StartsWith("[") && segment.EndsWith("]") && int.TryParse(segment[1..^1], out index);
        }
    }
}
