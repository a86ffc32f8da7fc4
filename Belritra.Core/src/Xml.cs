/*
 * Builds an in-memory tree of Node objects from XML bytes with XmlReader, following one current
 * node down on each start tag and back up on each end tag. Adjacent text, CDATA and whitespace
 * merge into a single "#text" child and also accumulate in the element's own Text. Parse returns
 * the first element under a nameless root, or null for malformed input. Node then offers attribute
 * lookup by local or prefixed name and depth-first searches by name.
 */
using System.Xml;

namespace Belritra;

// Real .xlsx parts often declare a DTD and always carry a namespace: the DTD is ignored,
// nothing external is resolved, and names are kept without their prefix.
public static class Xml
{
    /// <summary>
    /// "r:id" becomes "id"; a name without a colon is unchanged.
    /// </summary>
    private static string Local(string name)
    {
        int at = name.LastIndexOf(':');
        return at < 0 ? name : name[(at + 1)..];
    }

    public static Node? Parse(byte[] data)
    {
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                CheckCharacters = false,
            };
            using var reader = XmlReader.Create(new MemoryStream(data), settings);
            var root = new Node("", new Dictionary<string, string>());
            var current = root;
            // An element's Text holds only its direct text, not that of its descendants.
            void AddText(string s)
            {
                current.Text += s;
                if (current.Children.Count > 0 && current.Children[^1].Name == "#text")
                    current.Children[^1].Text += s;
                else
                    current.Children.Add(new Node("#text", new()) { Text = s, Parent = current });
            }
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var attrs = new Dictionary<string, string>();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                // Prefixed attributes are stored under the full and the local
                                // name, so a later attribute with the same local name overwrites
                                // the earlier one's local entry.
                                if (reader.Name.Contains(':'))
                                    attrs[reader.Name] = reader.Value; // xmlns:r="…"
                                attrs[Local(reader.Name)] = reader.Value;
                            }
                            // Returns to the element so IsEmptyElement and Name below refer to it
                            // again.
                            reader.MoveToElement();
                        }
                        var node = new Node(Local(reader.Name), attrs) { Parent = current };
                        current.Children.Add(node);
                        // A self-closing element produces no EndElement, so current must not move
                        // into it.
                        if (!reader.IsEmptyElement)
                            current = node;
                        break;
                    case XmlNodeType.EndElement:
                        // Falls back to root so an unmatched end tag cannot leave current null.
                        current = current.Parent ?? root;
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        AddText(reader.Value);
                        break;
                }
            }
            // Skips any whitespace text recorded before the document element.
            foreach (var child in root.Children)
                if (child.Name != "#text")
                    return child;
            return null;
        }
        catch (XmlException)
        {
            return null; // a part that will not parse is a part that contributes nothing
        }
    }

    public sealed class Node
    {
        public string Name { get; }
        public Dictionary<string, string> Attributes { get; }
        public List<Node> Children { get; } = new();
        public Node? Parent;
        public string Text = "";

        public Node(string name, Dictionary<string, string> attributes)
        {
            Name = name;
            Attributes = attributes;
        }

        public string? this[string key] => Attributes.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// The prefix must be written as in the document, e.g. node["id", "r"] for r:id.
        /// </summary>
        public string? this[string key, string prefix] => Attributes.TryGetValue($"{prefix}:{key}", out var v) ? v : null;

        /// <summary>
        /// Pre-order: an earlier child's descendants are searched before later siblings; the node
        /// itself is never tested.
        /// </summary>
        public Node? First(string name)
        {
            foreach (var node in Children)
            {
                if (node.Name == name)
                    return node;
                if (node.First(name) is { } hit)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Results come in document order and exclude this node.
        /// </summary>
        public List<Node> All(string name)
        {
            var result = new List<Node>();
            foreach (var node in Children)
            {
                if (node.Name == name)
                    result.Add(node);
                result.AddRange(node.All(name));
            }
            return result;
        }

        /// <summary>
        /// Checks ancestors only, up to the nameless root.
        /// </summary>
        public bool Inside(string name)
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
                if (parent.Name == name)
                    return true;
            return false;
        }
    }
}
