/*
 * Keeps an in-memory XML session log rooted at "session" with a start timestamp and writes the
 * whole document to a per-session file on each Save, which the constructor and Close also call.
 * Callers give a slash-separated path and a tag. The path is checked as XML names, missing
 * elements along it are created one level at a time by building XPath strings from the root, and
 * the new element is appended under the deepest one. Sub-element dictionaries are turned into
 * nested elements recursively.
 */
namespace IDUUDetection
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using System.Collections.Generic;

    internal class JournalSessionListener 
    {
        private readonly XDocument _sessionXDocument;
        /// <summary>
        /// The name is the prefix plus "-yyyy-MM-dd-HH-mm-ss" plus ".xml", so it changes only once
        /// per second.
        /// </summary>
        private readonly string _outputFile;
        /// <summary>
        /// The delimiter serves both caller paths and XPath steps, so path "Errors/Details" maps
        /// directly to XPath "/session/Errors/Details".
        /// </summary>
        private const char _DELIMITER = '/';
        private const string _ROOTNODENAME = "session";
        private const string _STARTDATESTAMPNODENAME = "StartTimeStamp";
        private const string _ENDDATESTAMPNODENAME = "EndTimeStamp";
    
        public JournalSessionListener(string outputFilePrefix, string outputFilePath)
        {
            _sessionXDocument = new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(
                    _ROOTNODENAME,
                    new XElement(_STARTDATESTAMPNODENAME, DateTime.Now)));

            _outputFile = Path.Combine(
                    outputFilePath,
                    outputFilePrefix + DateTime.Now.ToString("-yyyy-MM-dd-HH-mm-ss") + ".xml");

            // Saving here creates the file even if nothing else is ever logged.
            Save();
        }
        /// <summary>
        /// Cleanup a given listener. This should be called before a listener is discarded.
        /// </summary>
        public void Close()
        {
            // The end stamp is appended after every logged entry; each further Close adds another
            // one.
            _sessionXDocument.Root?.Add(new XElement(_ENDDATESTAMPNODENAME, DateTime.Now));

            Save();
        }

        /// <summary>
        /// Create tag based on the specified Path, Tag name and the properties
        /// </summary>
        public void AddPathAndElement(string path, string tag, string content)
        {
            // Path, tag and content are all checked before any node is created, so rejected input
            // leaves the document unchanged.
            if (!IsValidXml(path, tag, content))
            {
                throw new ArgumentException();
            }
            string dependentXpath = AddPathToDocument(path);
            // A new sibling is appended every time, so two errors logged under "Errors" produce
            // two "Error" elements there.
            AddElement(dependentXpath, tag, content);
        }

        public void AddPathAndElementWithSubElements(string path, string tag, Dictionary<string, object> elements)
        {
            if (!IsValidPath(path, tag))
            {
                throw new ArgumentException();
            }

            // Path elements are created before the children are built, so if a child value throws,
            // those path elements stay in the document without the tag.
            string dependentXpath = AddPathToDocument(path);

            XElement element = new XElement(tag);
            foreach (string name in elements.Keys)
            {
                XElement newElement = CreateElement(name, elements[name]);
                element.Add(newElement);
            }
            AddElement(dependentXpath, element);
        }

        /// <summary>
        /// Strings become text elements, dictionaries become nested children, and lists hold
        /// single-key dictionaries so that names can repeat, e.g. {"Drive":
        /// [{"Name":"C"},{"Name":"D"}]} yields a Drive element holding two Name children.
        /// </summary>
        private XElement CreateElement(string name, object value)
        {
            if (value is string)
            {
                return new XElement(name, (string) value);
            }

            if (value is List<Dictionary<string, object>>)
            {
                XElement element = new XElement(name);
                List<Dictionary<string, object>> elements = value as List<Dictionary<string, object>>;

                foreach (Dictionary<string, object> item in elements)
                {
                    if (item.Keys.Count != 1)
                    {
                        throw new ArgumentException();
                    }

                    element.Add(CreateElement(item.Keys.First(), item[item.Keys.First()]));
                }

                return element;
            }

            if (value is Dictionary<string, object>)
            {
                Dictionary<string, object> values = value as Dictionary<string, object>;

                XElement element = new XElement(name);
                foreach (string key in values.Keys)
                {
                    element.Add(CreateElement(key, values[key]));
                }
                return element;
            }
            // Any other value, including null or a number, is rejected.
            throw new ArgumentException();
        }

        public void Save()
        {
            _sessionXDocument.Save(_outputFile);
        }
        
        private string AddPathToDocument(string path)
        {
            string dependentXpath = AddValuetoXpath("", _ROOTNODENAME);

            // An empty path targets the root itself, giving "/session".
            if (path == "")
                return dependentXpath;

            if (!IsValidPath(path))
                throw new ArgumentException(path);

            string[] nodes = path.Split(_DELIMITER);
            List<string> nodeList = nodes.ToList();

            dependentXpath = CreatePath(dependentXpath, nodeList);
            return dependentXpath;
        }

        /// <summary>
        /// Consumes nodeList from the front, one recursive call per path segment, and returns the
        /// XPath of the last segment.
        /// </summary>
        private string CreatePath(string xPath, List<string> nodeList)
        {
            if (nodeList.Count == 0)
                return xPath;

            // An existing element with the same name is reused rather than duplicated, because the
            // first match is taken.
            XElement element = _sessionXDocument.Root?.XPathSelectElement(AddValuetoXpath(xPath, nodeList[0]));
            if (element == null)
            {
                element = AddElement(xPath, nodeList[0]);
            }

            xPath = AddValuetoXpath(xPath, element.Name.ToString());
            nodeList.RemoveAt(0);
            return CreatePath(xPath, nodeList);
        }

        private bool IsValidXml(string path, string tag, string content)
        {
            return IsValidPath(path, tag) && IsValidContent(content);
        }

        private bool IsValidPath(string path, string tag)
        {
            // The tag is checked as one more segment, e.g. path "" with tag "Error" checks
            // "Error", and path "Errors" checks "Errors/Error".
            return IsValidPath(path == "" ? tag : path + "/" + tag);
        }

        private bool IsValidPath(string path)
        {

            try
            {
                string xpath = AddValuetoXpath("", _ROOTNODENAME);

                string[] nodeNamesInPath = path.Split(_DELIMITER);

                foreach (string name in nodeNamesInPath)
                {
                    xpath = AddValuetoXpath(xpath, name);
                }

                foreach(string name in nodeNamesInPath)
                {
                    // XmlConvert.VerifyName throws for any segment that is not a legal XML name,
                    // e.g. an empty one from "A//B" or one starting with a digit; any exception
                    // here yields false.
                    XmlConvert.VerifyName(name);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private bool IsValidContent(string content)
        {
            try
            {
                if (content != null)
                {
                    // Each UTF-16 unit must be a legal XML character on its own, so characters
                    // stored as surrogate pairs are rejected; null content passes.
                    foreach (char c in content)
                    {
                        if (!XmlConvert.IsXmlChar(c))
                            return false;
                    }

                    XmlConvert.VerifyXmlChars(content);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private string AddValuetoXpath(string xPath, string valueToAdd)
        {
            // Compiling throws on malformed XPath syntax; otherwise the text is returned, e.g.
            // "/session" and "Errors" give "/session/Errors".
            return XPathExpression.Compile(xPath + _DELIMITER + valueToAdd).Expression;
        }

        private XElement AddElement(string path, string tag)
        {
            XElement element = new XElement(tag);
            _sessionXDocument.XPathSelectElement(path).Add(element);
            return element;
        }

        private void AddElement(string path, string tag, string content)
        {
            XElement element = new XElement(tag)
            {
                Value = content ?? ""
            };
            _sessionXDocument.XPathSelectElement(path).Add(element);
        }

        private void AddElement(string path, XElement element)
        {
            _sessionXDocument.XPathSelectElement(path).Add(element);
        }
    }
}
