// Stand-in for the HtmlToXamlConvert library, which no package registry serves.
// It converts the HTML of a popup message into WPF XAML: a Section (or a FlowDocument)
// holding one Paragraph with the message's inlines. Text has its entities decoded and
// its white space collapsed; b/strong, i/em, u, a href, br and img become Bold, Italic,
// Underline, Hyperlink, LineBreak and an Image; p, div and li put their content on lines
// of its own; any other tag, a comment or a doctype is dropped and its text kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace HtmlToXamlConvert
{
    public static class HtmlToXamlConverter
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// The conversion here is flatter than the public HtmlToXamlConvert converter's. That
        /// converter maps HTML blocks such as paragraphs, lists, tables and headings to their own
        /// XAML blocks (Paragraph, List, Table) and applies inline CSS style attributes. This stub
        /// always writes one Paragraph inside the root, ignores style and class attributes, and
        /// keeps only a few inline elements.
        /// </summary>
        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
        {
            var output = new StringBuilder();
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(asFlowDocument ? "FlowDocument" : "Section", XamlNamespace);
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteStartElement("Paragraph", XamlNamespace);
                new ParagraphBuilder(writer).Convert(htmlString ?? string.Empty);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return output.ToString();
        }

        private sealed class ParagraphBuilder
        {
            private readonly XmlWriter _writer;
            private readonly Stack<string> _openTags = new Stack<string>();
            private bool _atLineStart = true;
            private bool _pendingSpace;
            private bool _pendingBreak;

            public ParagraphBuilder(XmlWriter writer)
            {
                _writer = writer;
            }

            public void Convert(string html)
            {
                int textStart = 0;
                int i = html.IndexOf('<');
                while (i >= 0)
                {
                    var attributes = new Dictionary<string, string>();
                    string name;
                    bool isEnd;
                    int end = ReadMarkup(html, i, attributes, out name, out isEnd);
                    if (end < 0)
                    {
                        i = html.IndexOf('<', i + 1);
                        continue;
                    }
                    Text(html.Substring(textStart, i - textStart));
                    if (name != null)
                        Tag(name, isEnd, attributes);
                    textStart = end;
                    i = html.IndexOf('<', end);
                }
                Text(html.Substring(textStart));
                while (_openTags.Count > 0)
                {
                    _writer.WriteEndElement();
                    _openTags.Pop();
                }
            }

            // Reads the tag, comment or doctype at start; returns the index after it, or -1 when
            // the '<' starts none. name is null for a comment or a doctype.
            private static int ReadMarkup(string html, int start, Dictionary<string, string> attributes, out string name, out bool isEnd)
            {
                name = null;
                isEnd = start + 1 < html.Length && html[start + 1] == '/';
                int i = start + (isEnd ? 2 : 1);
                if (string.CompareOrdinal(html, start, "<!--", 0, 4) == 0)
                {
                    int close = html.IndexOf("-->", start + 4, StringComparison.Ordinal);
                    return close < 0 ? -1 : close + 3;
                }
                if (i < html.Length && (html[i] == '!' || html[i] == '?'))
                {
                    int close = html.IndexOf('>', i);
                    return close < 0 ? -1 : close + 1;
                }
                if (i >= html.Length || !char.IsLetter(html[i]))
                    return -1;
                int nameStart = i;
                while (i < html.Length && !IsSpace(html[i]) && html[i] != '/' && html[i] != '>')
                    i++;
                name = html.Substring(nameStart, i - nameStart).ToLowerInvariant();
                while (i < html.Length)
                {
                    if (html[i] == '>')
                        return i + 1;
                    if (IsSpace(html[i]) || html[i] == '/')
                    {
                        i++;
                        continue;
                    }
                    int attributeStart = i;
                    do
                    {
                        i++;
                    }
                    while (i < html.Length && !IsSpace(html[i]) && html[i] != '=' && html[i] != '/' && html[i] != '>');
                    string attribute = html.Substring(attributeStart, i - attributeStart).ToLowerInvariant();
                    string value = string.Empty;
                    i = SkipSpaces(html, i);
                    if (i < html.Length && html[i] == '=')
                    {
                        i = SkipSpaces(html, i + 1);
                        if (i < html.Length && (html[i] == '"' || html[i] == '\''))
                        {
                            int close = html.IndexOf(html[i], i + 1);
                            if (close < 0)
                                return -1;
                            value = html.Substring(i + 1, close - i - 1);
                            i = close + 1;
                        }
                        else
                        {
                            int valueStart = i;
                            while (i < html.Length && !IsSpace(html[i]) && html[i] != '>')
                                i++;
                            value = html.Substring(valueStart, i - valueStart);
                        }
                    }
                    if (!attributes.ContainsKey(attribute))
                        attributes[attribute] = Decode(value);
                }
                return -1;
            }

            private void Tag(string name, bool isEnd, Dictionary<string, string> attributes)
            {
                string element = null;
                string value;
                switch (name)
                {
                    // Where the library would start a separate block (a new Paragraph, or a
                    // ListItem inside a List), these tags only queue a LineBreak before the next
                    // content in the same Paragraph, so list markers and paragraph spacing are not
                    // reproduced.
                    case "p":
                    case "div":
                    case "li":
                        _pendingBreak |= !_atLineStart;
                        return;
                    case "br":
                        _pendingSpace = false;
                        BeginContent();
                        WriteLineBreak();
                        _atLineStart = true;
                        return;
                    case "img":
                        if (!isEnd)
                            Image(attributes);
                        return;
                    case "b":
                    case "strong":
                        element = "Bold";
                        break;
                    case "i":
                    case "em":
                        element = "Italic";
                        break;
                    case "u":
                        element = "Underline";
                        break;
                    case "a":
                        if (isEnd || (attributes.TryGetValue("href", out value) && IsUri(value)))
                            element = "Hyperlink";
                        break;
                }
                if (element == null)
                    return;
                if (isEnd)
                {
                    if (_openTags.Contains(name))
                    {
                        FlushSpace();
                        while (_openTags.Count > 0)
                        {
                            _writer.WriteEndElement();
                            if (_openTags.Pop() == name)
                                break;
                        }
                    }
                    return;
                }
                FlushSpace();
                _writer.WriteStartElement(element, XamlNamespace);
                if (element == "Hyperlink")
                    _writer.WriteAttributeString("NavigateUri", attributes["href"]);
                _openTags.Push(name);
            }

            private void Image(Dictionary<string, string> attributes)
            {
                string value;
                int size;
                BeginContent();
                _writer.WriteStartElement("InlineUIContainer", XamlNamespace);
                _writer.WriteStartElement("Image", XamlNamespace);
                if (attributes.TryGetValue("src", out value) && IsUri(value))
                    _writer.WriteAttributeString("Source", value);
                if (attributes.TryGetValue("width", out value) && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out size))
                    _writer.WriteAttributeString("Width", size.ToString(CultureInfo.InvariantCulture));
                if (attributes.TryGetValue("height", out value) && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out size))
                    _writer.WriteAttributeString("Height", size.ToString(CultureInfo.InvariantCulture));
                _writer.WriteEndElement();
                _writer.WriteEndElement();
            }

            private void Text(string html)
            {
                string text = Regex.Replace(Decode(html), "[ \t\n\r\f]+", " ");
                string words = text.Trim(' ');
                if (text.StartsWith(" ", StringComparison.Ordinal))
                    _pendingSpace |= !_atLineStart;
                if (words.Length > 0)
                {
                    BeginContent();
                    _writer.WriteString(words);
                    _pendingSpace = text.EndsWith(" ", StringComparison.Ordinal);
                }
            }

            // Writes what stands before new content: the line break of a block, else one space.
            private void BeginContent()
            {
                if (_pendingBreak)
                    WriteLineBreak();
                else
                    FlushSpace();
                _pendingBreak = false;
                _pendingSpace = false;
                _atLineStart = false;
            }

            private void FlushSpace()
            {
                if (_pendingSpace && !_pendingBreak)
                {
                    _writer.WriteString(" ");
                    _pendingSpace = false;
                }
            }

            private void WriteLineBreak()
            {
                _writer.WriteStartElement("LineBreak", XamlNamespace);
                _writer.WriteEndElement();
            }

            private static string Decode(string html)
            {
                return Regex.Replace(WebUtility.HtmlDecode(html), @"[\x00-\x08\x0B\x0E-\x1F\uFFFE\uFFFF]", string.Empty);
            }

            private static bool IsUri(string value)
            {
                Uri uri;
                return value.Length > 0 && Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out uri);
            }

            private static bool IsSpace(char c)
            {
                return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';
            }

            private static int SkipSpaces(string html, int i)
            {
                while (i < html.Length && IsSpace(html[i]))
                    i++;
                return i;
            }
        }
    }
}
