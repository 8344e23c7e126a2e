/*
 * Turns a finished SystemReport into a Text, HTML, CSV, JSON, XML or NFO file, or writes it to a
 * caller's stream. Write is the single entry point; WriteFile wraps it with a
 * temporary-file-then-rename step. Write builds one ExportContext per call and dispatches to a
 * format writer. Every writer takes titles, value text, notes, section content and masking from
 * that context, so the options and the machine/user-name regex are applied the same way in every
 * format. The Text, CSV and HTML writers share the flat node order from Walk. JSON and XML recurse
 * over the node tree themselves and add raw payloads from ExportContext.Raw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace MelsaRa.DeskInfo.Lib.Engine {
    /// <summary>
    /// Exports a <see cref="SystemReport"/> to one of six file formats after
    /// the scan has finished. The exporter is pure presentation: it reads the
    /// report and re-formats every value through the same
    /// <see cref="SystemReportFormatter"/>, so an exported file matches what the
    /// UI shows. Sections without content are skipped; section notes are written.
    /// 
    /// The six formats are independent file formats, not style variants of one
    /// layout:
    /// 
    ///   Text  - normal UTF-8 text with an explicit BOM. TXT is a full report:
    ///           node tree and every section.
    ///   HTML  - a self-contained document (embedded CSS, no linked resources or
    ///           scripts) with a node navigation list and real tables for the grid
    ///           sections. Declares UTF-8.
    ///   CSV   - RFC 4180, using the current culture's list separator (a comma
    ///           when that is empty or longer than one character).
    ///   JSON  - typed values (numbers, booleans), culture invariant.
    ///   XML   - general XML: invalid characters are stripped (never written as
    ///           raw), element/attribute text escaping comes from the writer.
    ///   NFO   - MsInfo-compatible enough for Windows NFO viewers (Category /
    ///           Data / Item / Value, CDATA, UTF-16 + BOM, CRLF). No standard
    ///           NFO schema exists in .NET, so all of this is hand-written here.
    /// 
    /// Sensitive handling: <see cref="SystemReportExportOptions.MaskSensitive"/>
    /// replaces the machine name and hardware serials with the masked marker in
    /// every format, and Json/Xml drop the underlying value entirely rather than
    /// embedding it in an attribute.
    /// </summary>
    public static class SystemReportExporter {
        /// <summary>
        /// Passing true makes the encoding emit a UTF-8 byte-order mark as its preamble. The Text,
        /// CSV, HTML and XML writers share this instance.
        /// </summary>
        static readonly Encoding Utf8WithBom = new UTF8Encoding(true);

        /// <summary>
        /// Version embedded in a JSON export's <c>formatVersion</c> field. Bump
        /// this only when a later change makes old JSON exports hard to read; the
        /// text, HTML, CSV, XML and NFO formats are column- and tag-driven and need
        /// no version constant.
        /// </summary>
        public const Int32 DataFormatVersion = 1;

        /// <summary>
        /// XmlSafe runs first, so characters that XML forbids never reach WriteCData; the replace
        /// then turns "a]]&gt;b" into "a]] &gt;b".
        /// </summary>
        static String Cdata(String text) {
            // A literal "]]>" cannot appear raw inside CDATA;
            // split it across a space.
            return XmlSafe(text).Replace("]]>", "]] >");
        }

        /// <summary>
        /// The conventional file extension (without the leading dot) for <paramref name="format"/>:
        /// .txt, .html, .csv, .json, .xml, .nfo.
        /// </summary>
        public static String GetExtension(SystemReportExportFormat format) {
            // An undefined enum value cast to SystemReportExportFormat falls through to the
            // discard arm and throws instead of returning an empty extension.
            return format switch {
                SystemReportExportFormat.Text => "txt",
                SystemReportExportFormat.Html => "html",
                SystemReportExportFormat.Csv => "csv",
                SystemReportExportFormat.Json => "json",
                SystemReportExportFormat.Xml => "xml",
                SystemReportExportFormat.Nfo => "nfo",
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };
        }

        /// <summary>
        /// Maps an extension (with or without the leading dot, any case) to an
        /// export format, or null when it does not denote one of the six formats.
        /// </summary>
        public static SystemReportExportFormat? FromExtension(String extension) {
            // Null becomes the empty key, which matches no arm, so the method returns null. ".HTM"
            // trims to "HTM" and lowercases to "htm", which maps to Html; only one leading dot run
            // is trimmed, and inner dots are kept.
            String key = (extension ?? String.Empty).TrimStart('.').ToLowerInvariant();
            // Both "txt" and "text", and both "htm" and "html", are accepted here, while
            // GetExtension only ever produces "txt" and "html".
            return key switch {
                "txt" or "text" => SystemReportExportFormat.Text,
                "htm" or "html" => SystemReportExportFormat.Html,
                "csv" => SystemReportExportFormat.Csv,
                "json" => SystemReportExportFormat.Json,
                "xml" => SystemReportExportFormat.Xml,
                "nfo" => SystemReportExportFormat.Nfo,
                _ => (SystemReportExportFormat?)null
            };
        }

        /// <summary>
        /// A default file name for the report, for a save-dialog's initial name:
        /// <c>"MACHINE_2026-07-13_1102" + extension</c>, with invalid file-name
        /// characters replaced.
        /// </summary>
        public static String SuggestFileName(SystemReport report, SystemReportExportFormat format) {
            // A null, empty or whitespace-only machine name falls back to the fixed prefix, so the
            // suggestion never starts with an underscore or is empty before the timestamp.
            String machine = String.IsNullOrWhiteSpace(report.MachineName) ? "SystemReport" : report.MachineName;
            // The invalid set comes from the running platform, so which characters become '_'
            // depends on the operating system. On Windows, for example, "PC:01" becomes "PC_01".
            foreach (char invalid in Path.GetInvalidFileNameChars()) {
                machine = machine.Replace(invalid, '_');
            }
            // The creation time is shown in local time with a fixed invariant pattern of year,
            // month and day, then hours and minutes with no separator, so the name has no ':' and
            // does not vary with the culture.
            return $"{machine}_{report.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture)}.{GetExtension(format)}";
        }

        /// <summary>Writes <paramref name="report"/> to <paramref name="stream"/> in <paramref name="format"/>.</summary>
        public static void Write(
            SystemReport report,
            SystemReportFormatter formatter,
            SystemReportExportFormat format,
            Stream stream,
            SystemReportExportOptions? options = null) {
            // The format is validated only when the switch below reaches its default arm, after
            // these three null checks.
            ArgumentNullException.ThrowIfNull(report);
            ArgumentNullException.ThrowIfNull(formatter);
            ArgumentNullException.ThrowIfNull(stream);
            // Missing options mean a default options object, so the rest of the exporter never has
            // to check options for null.
            options ??= new SystemReportExportOptions();

            // The context is built once per export. When masking is on, this compiles the identity
            // regex once instead of once per value.
            var ctx = new ExportContext(report, formatter, options);
            switch (format) {
                case SystemReportExportFormat.Text: WriteText(ctx, stream); break;
                case SystemReportExportFormat.Html: WriteHtml(ctx, stream); break;
                case SystemReportExportFormat.Csv: WriteCsv(ctx, stream); break;
                case SystemReportExportFormat.Json: WriteJson(ctx, stream); break;
                case SystemReportExportFormat.Xml: WriteXml(ctx, stream); break;
                case SystemReportExportFormat.Nfo: WriteNfo(ctx, stream); break;
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        /// <summary>
        /// Writes the report to <paramref name="path"/> in <paramref name="format"/>
        /// atomically - the file is first written to a temporary sibling in the same
        /// folder and then moved over the destination, to ensure other programs
        /// and Windows Explorer do not see a half-written file.
        /// </summary>
        public static void WriteFile(
            SystemReport report,
            SystemReportFormatter formatter,
            SystemReportExportFormat format,
            String path,
            SystemReportExportOptions? options = null) {
            // GetFullPath resolves a bare file name against the current directory, so
            // GetDirectoryName yields a real folder. That folder and any missing parents are
            // created before writing.
            String directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!String.IsNullOrEmpty(directory)) {
                Directory.CreateDirectory(directory);
            }
            // The temporary file sits next to the destination, so the move below stays on the same
            // volume.
            String temporary = path + ".tmp";
            // The file is closed by the end of this using block, before the move; an open handle
            // with FileShare.None would block the rename. If Write throws, the exception leaves
            // the .tmp file behind and the destination unchanged.
            using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                Write(report, formatter, format, file, options);
            }
            // With overwrite set, an existing export at the destination is replaced in one step.
            File.Move(temporary, path, overwrite: true);
        }

        #region Serialization bridge

        // Raw values carry .NET types (Enum, lists, DateTime, TimeSpan, Version...)
        // that no serializer understands directly; ExportContext.Raw normalizes
        // them once for both the JSON and the XML writer.

        static void WriteJson(ExportContext context, Stream stream) {
            using var json = new Utf8JsonWriter(stream, new JsonWriterOptions {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            json.WriteStartObject();
            // Only the JSON root and the XML root attribute carry this version number.
            json.WriteNumber("formatVersion", DataFormatVersion);
            json.WriteString("title", context.Title);
            json.WriteString("generator", context.Options.Generator);
            json.WriteString("createdUtc", context.Report.CreatedUtc.ToString("o", CultureInfo.InvariantCulture));
            // When masking is on, the machine name is written as JSON null rather than as the
            // masked marker. The sensitiveValuesMasked flag below tells readers why it is missing.
            json.WriteString("computer", context.Options.MaskSensitive ? null : context.Report.MachineName);
            json.WriteBoolean("sensitiveValuesMasked", context.Options.MaskSensitive);
            json.WriteString("culture", context.Formatter.Culture.Name);
            json.WriteStartArray("nodes");
            // Only root nodes are iterated here; WriteJsonNode recurses into children, so the JSON
            // keeps the tree shape, unlike the flat walk used by Text, CSV and HTML.
            foreach (SystemReportNode node in context.Report.Nodes) {
                WriteJsonNode(context, json, node);
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        static void WriteJsonNode(ExportContext context, Utf8JsonWriter json, SystemReportNode node) {
            json.WriteStartObject();
            json.WriteString("id", node.Id);
            json.WriteString("title", context.NodeTitle(node));
            json.WriteStartArray("sections");
            foreach (SystemReportSectionInfo info in node.Sections) {
                // A declared section with no content yields null and is left out entirely: no
                // empty object and no notes.
                SystemReportSection? content = context.Content(info);
                if (content is null) continue;
                json.WriteStartObject();
                json.WriteString("id", info.Id);
                json.WriteString("title", context.Formatter.GetSectionTitle(info));
                json.WriteString("readAtUtc", content.ReadAtUtc.ToString("o", CultureInfo.InvariantCulture));
                json.WriteStartArray("notes");
                foreach (SystemReportNote note in content.Notes) {
                    json.WriteStartObject();
                    json.WriteString("key", note.ToString());
                    json.WriteString("text", context.Formatter.GetNoteText(note));
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                // A section is written either as a table (columns plus positional row arrays) or
                // as property groups, never both. The JSON shape therefore tells the reader which
                // kind of section it is.
                if (content.Table is SystemReportTable table) {
                    json.WriteStartObject("table");
                    json.WriteStartArray("columns");
                    foreach (SystemReportColumn column in table.Columns) {
                        json.WriteStartObject();
                        json.WriteString("key", column.Key);
                        json.WriteString("title", context.Formatter.GetColumnHeader(column.Key));
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteStartArray("rows");
                    // Each row is an array of value objects in column order; a reader pairs cells
                    // with the columns array by index.
                    foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                        json.WriteStartArray();
                        foreach (SystemReportValue value in row) WriteJsonValue(context, json, value);
                        json.WriteEndArray();
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                } else {
                    json.WriteStartArray("groups");
                    foreach (SystemReportPropertyGroup group in content.Groups) {
                        json.WriteStartObject();
                        json.WriteString("titleKey", group.TitleKey);
                        json.WriteString("title", context.Formatter.GetGroupTitle(group));
                        json.WriteStartArray("properties");
                        foreach (SystemReportProperty property in group.Properties) {
                            json.WriteStartObject();
                            json.WriteString("key", property.Key);
                            json.WriteString("label", context.Formatter.GetPropertyLabel(property.Key));
                            json.WritePropertyName("value");
                            WriteJsonValue(context, json, property.Value);
                            json.WriteEndObject();
                        }
                        json.WriteEndArray();
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("children");
            // Children are nested inside their parent's object after its sections, through
            // recursion on the same method.
            foreach (SystemReportNode child in node.Children) WriteJsonNode(context, json, child);
            json.WriteEndArray();
            json.WriteEndObject();
        }

        /// <summary>
        /// Every value object has text, kind and raw. The warning and sensitive flags appear only
        /// when true, so their absence means false.
        /// </summary>
        static void WriteJsonValue(ExportContext context, Utf8JsonWriter json, SystemReportValue value) {
            json.WriteStartObject();
            json.WriteString("text", context.Value(value));
            json.WriteString("kind", value.Kind.ToString());
            json.WritePropertyName("raw");
            // Raw comes from ExportContext.Raw, so it is null for empty values and for sensitive
            // values when masking is on, while text still shows the masked marker.
            WriteJsonRaw(json, context.Raw(value));
            if (value.IsWarning) json.WriteBoolean("warning", true);
            if (value.IsSensitive) json.WriteBoolean("sensitive", true);
            json.WriteEndObject();
        }

        /// <summary>
        /// Only Boolean, Int64, UInt64 and finite Double become JSON literals; a nested enumerable
        /// becomes an array through recursion, and everything else becomes an invariant-culture
        /// string.
        /// </summary>
        static void WriteJsonRaw(Utf8JsonWriter json, Object? raw) {
            switch (raw) {
                case null:
                    json.WriteNullValue();
                    return;
                case Boolean b: json.WriteBooleanValue(b); return;
                case Int64 l: json.WriteNumberValue(l); return;
                case UInt64 u: json.WriteNumberValue(u); return;
                // Utf8JsonWriter rejects NaN and infinities as numbers, so those fall through to
                // the default arm and are written as strings.
                case Double d when !Double.IsNaN(d) && !Double.IsInfinity(d):
                    json.WriteNumberValue(d); return;
                // The String exclusion matters because a string is itself enumerable; without it
                // "abc" would become an array of characters.
                case IEnumerable enumerable and not String:
                    json.WriteStartArray();
                    foreach (Object? item in enumerable) WriteJsonRaw(json, item);
                    json.WriteEndArray();
                    return;
                default:
                    json.WriteStringValue(Convert.ToString(raw, CultureInfo.InvariantCulture));
                    return;
            }
        }

        /// <summary>
        /// Each UTF-16 unit is tested on its own, so surrogate halves fail IsXmlChar as well.
        /// Characters outside the Basic Multilingual Plane are therefore dropped along with the
        /// control characters XML forbids.
        /// </summary>
        internal static String XmlSafe(String text) {
            // When every character is allowed, the same string is returned and no copy is built.
            if (text.All(XmlConvert.IsXmlChar)) return text;
            var builder = new StringBuilder(text.Length);
            foreach (Char c in text) {
                if (XmlConvert.IsXmlChar(c)) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// This output is UTF-8 with a BOM and a matching encoding declaration; CloseOutput false
        /// leaves the caller's stream open after the writer is disposed.
        /// </summary>
        static void WriteXml(ExportContext context, Stream stream) {
            var settings = new XmlWriterSettings {
                Indent = true,
                Encoding = Utf8WithBom,
                CloseOutput = false
            };
            using XmlWriter xml = XmlWriter.Create(stream, settings);
            xml.WriteStartDocument();
            xml.WriteStartElement("SystemReport");
            // The version is formatted invariantly, so it reads "1" under every culture.
            xml.WriteAttributeString("formatVersion", DataFormatVersion.ToString(CultureInfo.InvariantCulture));
            xml.WriteAttributeString("title", context.Title);
            if (context.Options.Generator is not null) xml.WriteAttributeString("generator", context.Options.Generator);
            xml.WriteAttributeString("createdUtc", context.Report.CreatedUtc.ToString("o", CultureInfo.InvariantCulture));
            // Unlike JSON, the XML leaves the computer attribute out when masking is on or the
            // name is null, instead of writing an empty value.
            if (!context.Options.MaskSensitive && context.Report.MachineName is not null) {
                xml.WriteAttributeString("computer", context.Report.MachineName);
            }
            xml.WriteAttributeString("sensitiveValuesMasked", context.Options.MaskSensitive ? "true" : "false");
            xml.WriteAttributeString("culture", context.Formatter.Culture.Name);
            // Each root node recurses through WriteXmlNode, so XML nests Node elements the way
            // JSON nests children.
            foreach (SystemReportNode node in context.Report.Nodes) WriteXmlNode(context, xml, node);
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        /// <summary>
        /// Element order inside Node is fixed: Section elements first, then child Node elements, so
        /// a reader meets a node's own content before its subtree.
        /// </summary>
        static void WriteXmlNode(ExportContext context, XmlWriter xml, SystemReportNode node) {
            xml.WriteStartElement("Node");
            xml.WriteAttributeString("id", node.Id);
            xml.WriteAttributeString("title", context.NodeTitle(node));
            // As in JSON, sections without content are skipped, so a Node element can be empty
            // apart from its children.
            foreach (SystemReportSectionInfo info in node.Sections) {
                SystemReportSection? content = context.Content(info);
                if (content is null) continue;
                xml.WriteStartElement("Section");
                xml.WriteAttributeString("id", info.Id);
                xml.WriteAttributeString("title", context.Formatter.GetSectionTitle(info));
                xml.WriteAttributeString("readAtUtc", content.ReadAtUtc.ToString("o", CultureInfo.InvariantCulture));
                foreach (SystemReportNote note in content.Notes) {
                    xml.WriteStartElement("Note");
                    xml.WriteAttributeString("key", note.ToString());
                    xml.WriteString(XmlSafe(context.Formatter.GetNoteText(note)));
                    xml.WriteEndElement();
                }
                if (content.Table is SystemReportTable table) {
                    xml.WriteStartElement("Table");
                    xml.WriteStartElement("Columns");
                    foreach (SystemReportColumn column in table.Columns) {
                        xml.WriteStartElement("Column");
                        xml.WriteAttributeString("key", column.Key);
                        xml.WriteAttributeString("title", context.Formatter.GetColumnHeader(column.Key));
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                        xml.WriteStartElement("Row");
                        // Cells are matched to columns by position, so every row is expected to
                        // have no more cells than the table has columns.
                        for (Int32 c = 0; c < row.Count; c++) {
                            WriteXmlValue(context, xml, "Cell", table.Columns[c].Key, row[c]);
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                } else {
                    foreach (SystemReportPropertyGroup group in content.Groups) {
                        xml.WriteStartElement("Group");
                        // The titleKey and title attributes are optional; a group without a key or
                        // a formatted title simply lacks them.
                        if (group.TitleKey is not null) xml.WriteAttributeString("titleKey", group.TitleKey);
                        String? groupTitle = context.Formatter.GetGroupTitle(group);
                        if (groupTitle is not null) xml.WriteAttributeString("title", XmlSafe(groupTitle));
                        foreach (SystemReportProperty property in group.Properties) {
                            WriteXmlValue(context, xml, "Property", property.Key, property.Value, context.Formatter.GetPropertyLabel(property.Key));
                        }
                        xml.WriteEndElement();
                    }
                }
                xml.WriteEndElement();
            }
            foreach (SystemReportNode child in node.Children) WriteXmlNode(context, xml, child);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Writes one value element shared by table cells ("Cell") and properties ("Property"). The
        /// key is always written, and the label only for properties.
        /// </summary>
        static void WriteXmlValue(ExportContext context, XmlWriter xml, String element, String key, SystemReportValue value, String? label = null) {
            xml.WriteStartElement(element);
            xml.WriteAttributeString("key", key);
            if (label is not null) xml.WriteAttributeString("label", label);
            xml.WriteAttributeString("kind", value.Kind.ToString());
            Object? raw = context.Raw(value);
            // A null raw payload, whether empty or masked sensitive, leaves the raw attribute out
            // rather than writing an empty one.
            if (raw is not null) {
                // XML attributes hold one string, so a list raw is joined with "|". For example,
                // items "C:" and "D:" give "C:|D:", and null items become empty segments.
                String rawText = raw is IEnumerable enumerable and not String
                    ? String.Join("|", enumerable.Cast<Object?>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)))
                    : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? String.Empty;
                xml.WriteAttributeString("raw", XmlSafe(rawText));
            }
            if (value.IsWarning) xml.WriteAttributeString("warning", "true");
            if (value.IsSensitive) xml.WriteAttributeString("sensitive", "true");
            // The element text is the same formatted, masked value the UI shows, stripped of
            // characters XML cannot carry.
            xml.WriteString(XmlSafe(context.Value(value)));
            xml.WriteEndElement();
        }

        #endregion

        #region NFO (MsInfo)

        // No standard NFO schema exists in .NET - every name below is
        // hand-chosen and compatible enough for NFO viewers:
        // Category (node / section), Data with one Item (label) and
        // one Value (CDATA), UTF-16 + byte-order mark and CRLF line endings -
        // the encoding msinfo32-style .nfo files use.
        static void WriteNfo(ExportContext context, Stream stream) {
            // Little-endian UTF-16 with a byte-order mark, so the file starts with the bytes FF
            // FE.
            var encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
            // bufferSize -1 selects the StreamWriter default, and leaveOpen keeps the caller's
            // stream open. The CRLF set here covers the declaration line and the trailing line
            // written by hand.
            using var writer = new StreamWriter(stream, encoding, bufferSize: -1, leaveOpen: true) {
                NewLine = "\r\n"
            };
            // The declaration is written by hand, without an encoding attribute, and
            // OmitXmlDeclaration below keeps the XmlWriter from adding a second one.
            writer.WriteLine("<?xml version=\"1.0\"?>");
            // An empty IndentChars puts each element on its own CRLF-ended line with no
            // indentation. Entitize writes line breaks inside text and attribute values as
            // character references, so the element layout stays one element per line.
            using var xml = XmlWriter.Create(writer, new XmlWriterSettings {
                Indent = true,
                IndentChars = String.Empty,
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Entitize,
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Document,
                CloseOutput = false
            });
            xml.WriteStartElement("MsInfo");
            xml.WriteStartElement("Metadata");
            // Fixed metadata values; they do not depend on the report.
            xml.WriteElementString("Version", "8.0");
            // The creation time here uses a two-digit year with an invariant culture, unlike the
            // ISO "o" timestamps in JSON and XML.
            xml.WriteElementString("CreationUTC", context.Report.CreatedUtc.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture));
            xml.WriteEndElement();
            foreach (SystemReportNode node in context.Report.Nodes) WriteNfoNode(context, xml, node);
            xml.WriteEndElement();
            // The XmlWriter buffers its output, so it must be flushed into the StreamWriter before
            // the final line break; otherwise the CRLF would land ahead of buffered XML.
            xml.Flush();
            // Both writers are disposed when the method returns, the XmlWriter first because it
            // was declared last, so everything reaches the stream in order.
            writer.WriteLine();
        }

        /// <summary>
        /// Each node becomes a Category named after the node title, and child nodes become nested
        /// Category elements after the node's own data.
        /// </summary>
        static void WriteNfoNode(ExportContext context, XmlWriter xml, SystemReportNode node) {
            xml.WriteStartElement("Category");
            xml.WriteAttributeString("name", context.NodeTitle(node));
            // This count includes declared sections that later turn out to have no content. A node
            // with two sections, one of them empty, still nests its single written section in its
            // own Category.
            Boolean nested = node.Sections.Count > 1;
            foreach (SystemReportSectionInfo info in node.Sections) {
                SystemReportSection? content = context.Content(info);
                if (content is null) continue;
                // A single-section node writes its data straight into the node's Category, with no
                // extra level named after the section.
                if (nested) {
                    xml.WriteStartElement("Category");
                    xml.WriteAttributeString("name", context.Formatter.GetSectionTitle(info));
                }
                WriteNfoSection(context, xml, content);
                if (nested) xml.WriteEndElement();
            }
            foreach (SystemReportNode child in node.Children) WriteNfoNode(context, xml, child);
            xml.WriteEndElement();
        }

        static void WriteNfoSection(ExportContext context, XmlWriter xml, SystemReportSection section) {
            if (section.Table is SystemReportTable table) {
                // Cell order follows the table rows; the header is the element name.
                List<String> names = table.Columns.Select(c => NfoElementName(context.Formatter.GetColumnHeader(c.Key))).ToList();
                // Each row is one Data element whose children are named after the column headers,
                // so viewers show the header as the field name.
                foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                    xml.WriteStartElement("Data");
                    // Element names are taken by cell position from the names list, built once per
                    // table, which again assumes rows no longer than the column list.
                    for (Int32 c = 0; c < row.Count; c++) {
                        xml.WriteStartElement(names[c]);
                        xml.WriteCData(Cdata(context.Value(row[c])));
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                return;
            }
            // first suppresses the blank separator before the opening group, so separators appear
            // only between groups.
            Boolean first = true;
            foreach (SystemReportPropertyGroup group in section.Groups) {
                // Writing an Item and Value that are both empty gives the visual gap between two
                // property groups.
                if (!first) WriteNfoItem(xml, String.Empty, String.Empty); // blank separator row
                String? title = context.Formatter.GetGroupTitle(group);
                // A group title becomes its own row only when there is more than one group to tell
                // apart; a lone group's title is omitted.
                if (!String.IsNullOrEmpty(title) && section.Groups.Count > 1) {
                    WriteNfoItem(xml, title, String.Empty);
                }
                foreach (SystemReportProperty property in group.Properties) {
                    WriteNfoItem(xml, context.Formatter.GetPropertyLabel(property.Key), context.Value(property.Value));
                }
                first = false;
            }
            // Notes come after all properties here, each as an Item with an empty Value, while
            // Text, CSV and HTML put notes before the content.
            foreach (String note in context.Notes(section)) WriteNfoItem(xml, note, String.Empty);
        }

        /// <summary>
        /// Writes one label/value pair as Data/Item/Value. Both parts go through Cdata, so
        /// XML-invalid characters are stripped and "]]&gt;" is split before reaching WriteCData.
        /// </summary>
        static void WriteNfoItem(XmlWriter xml, String item, String value) {
            xml.WriteStartElement("Data");
            xml.WriteStartElement("Item");
            xml.WriteCData(Cdata(item));
            xml.WriteEndElement();
            xml.WriteStartElement("Value");
            xml.WriteCData(Cdata(value));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        // Column headers are arbitrary labels ("Installed locations", ".NET version"), so map every character to an XML
        // local-name character; the result is escaped with XmlConvert.
        internal static String NfoElementName(String header) {
            // Each character is kept or replaced one-for-one, so the length of the trimmed header
            // is kept before any prefix.
            var sb = new StringBuilder(header.Length);
            // Trace for ".NET version": '.' is kept, the space becomes '_', and the result is
            // ".NET_version". Unicode letters and digits are kept as they are.
            foreach (Char c in header.Trim()) {
                sb.Append(Char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_');
            }
            // An empty header, or one that starts with a digit, dot or hyphen, gets a leading '_'.
            // An empty header becomes "_", "1st" becomes "_1st", and ".NET_version" becomes
            // "_.NET_version".
            if (sb.Length == 0 || (!Char.IsLetter(sb[0]) && sb[0] != '_')) sb.Insert(0, '_');
            // EncodeLocalName escapes any character still not allowed in an XML name as _xHHHH_,
            // so WriteStartElement does not reject the name.
            return XmlConvert.EncodeLocalName(sb.ToString());
        }

        #endregion

        /// <summary>
        /// One flat, document-ordered walk shared by the TXT, CSV and HTML writers:
        /// every node, with its level below its root (0 = root, for heading depth
        /// &amp; HTML indentation) and a human-readable path title.
        /// </summary>
        static IEnumerable<(SystemReportNode Node, Int32 Level, String PathTitle)> Walk(ExportContext context) {
            // The walk is lazy, and each call starts again from the report's root list; a caller
            // that enumerates twice recomputes every path.
            foreach (SystemReportNode root in context.Report.Nodes) {
                // Each root is walked together with all its descendants before the next root
                // starts, in the order DescendantsAndSelf yields.
                foreach (SystemReportNode node in root.DescendantsAndSelf()) {
                    var path = new List<String>();
                    // The loop climbs parent links and stops above the current root's level,
                    // prepending each title so the path reads root first. A child "Disks" under
                    // root "Hardware" gives "Hardware / Disks" with level 1.
                    for (SystemReportNode? n = node; n is not null && n.Level >= root.Level; n = n.Parent) {
                        path.Insert(0, context.NodeTitle(n));
                    }
                    // Level is measured from the root of this walk, so every root yields 0
                    // whatever its absolute Level is.
                    yield return (node, node.Level - root.Level, String.Join(" / ", path));
                }
            }
        }

        #region TXT

        /// <summary>
        /// The text layout is a small header block, then one bracketed path line per node, with
        /// blank lines between blocks and tab-separated label/value or table lines, all ending in
        /// CRLF.
        /// </summary>
        static void WriteText(ExportContext context, Stream stream) {
            // leaveOpen keeps the caller's stream usable after the writer is disposed and its
            // buffer flushed at the end of this method.
            using var writer = new StreamWriter(stream, Utf8WithBom, bufferSize: -1, leaveOpen: true) { NewLine = "\r\n" };
            writer.WriteLine(context.Title);
            if (!String.IsNullOrEmpty(context.Options.Generator)) writer.WriteLine(context.Options.Generator);
            // The label texts come from the options so they can be localized; null falls back to
            // the English words.
            writer.WriteLine((context.Options.CreatedLabel ?? "Created") + ": " + context.Created);
            // With masking on, the line shows the formatter's masked marker instead of leaving the
            // computer line out.
            writer.WriteLine((context.Options.ComputerLabel ?? "Computer") + ": " + (context.Options.MaskSensitive ? context.Formatter.MaskedText : context.Report.MachineName));
            // The level is unused here; nesting shows only through the " / " separated path title.
            foreach ((SystemReportNode node, _, String pathTitle) in Walk(context)) {
                writer.WriteLine();
                writer.WriteLine("[" + pathTitle + "]");
                foreach (SystemReportSectionInfo info in node.Sections) {
                    SystemReportSection? section = context.Content(info);
                    if (section is null) continue;
                    // A null section title means the section shares the node's label, so no second
                    // bracketed heading is written.
                    String? sectionTitle = context.SectionTitle(node, info);
                    if (sectionTitle is not null) {
                        writer.WriteLine();
                        writer.WriteLine("[" + pathTitle + " / " + sectionTitle + "]");
                    }
                    writer.WriteLine();
                    // Notes are marked with a leading "! " and placed before the section's table
                    // or properties.
                    foreach (String note in context.Notes(section)) writer.WriteLine("! " + note);
                    // A table prints one tab-joined header line, then one line per row. Cell
                    // values are flattened with OneLine so a value can never add a column or a
                    // line.
                    if (section.Table is SystemReportTable table) {
                        writer.WriteLine(String.Join("\t", table.Columns.Select(c => context.Formatter.GetColumnHeader(c.Key))));
                        foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                            writer.WriteLine(String.Join("\t", row.Select(v => OneLine(context.Value(v)))));
                        }
                    } else {
                        // As in NFO, first keeps a blank line from appearing before the opening
                        // group; later groups get one blank line before their title.
                        Boolean first = true;
                        foreach (SystemReportPropertyGroup group in section.Groups) {
                            String? title = context.Formatter.GetGroupTitle(group);
                            // Groups without a title get no title line, but the blank separator
                            // before them is still written.
                            if (!first) writer.WriteLine();
                            if (!String.IsNullOrEmpty(title)) writer.WriteLine(title);
                            foreach (SystemReportProperty property in group.Properties) {
                                writer.WriteLine(context.Formatter.GetPropertyLabel(property.Key) + "\t" + OneLine(context.Value(property.Value)));
                            }
                            first = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "\r\n" is replaced first so a Windows line break becomes one space instead of two. For
        /// example, "a\r\nb\tc" becomes "a b c".
        /// </summary>
        static String OneLine(String text) => text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');

        #endregion

        #region CSV

        static void WriteCsv(ExportContext context, Stream stream) {
            // CSV is written as UTF-8 with a BOM and CRLF record endings.
            using var writer = new StreamWriter(stream, Utf8WithBom, bufferSize: -1, leaveOpen: true) { NewLine = "\r\n" };
            // The separator follows the formatter's culture rather than the machine's, so a
            // culture whose list separator is ";" gives semicolon-separated output.
            String separator = context.Formatter.Culture.TextInfo.ListSeparator;
            // Only a single character is accepted; an empty or multi-character list separator
            // falls back to a comma.
            if (String.IsNullOrEmpty(separator) || separator.Length > 1) separator = ","; // hand-edited odd cultures
            // This local function captures writer and separator, so every record uses the same
            // separator. Each cell is quoted as needed, and null cells become empty fields.
            void WriteRow(params String[] cells) =>
                writer.WriteLine(String.Join(separator, cells.Select(c => Quote(c ?? String.Empty, separator))));

            // The header row is fixed English text, unlike the localized labels used elsewhere, so
            // column names stay stable for tools that read the file.
            WriteRow("Page", "Section", "Group", "Item", "Value");
            foreach ((SystemReportNode node, _, String pathTitle) in Walk(context)) {
                foreach (SystemReportSectionInfo info in node.Sections) {
                    SystemReportSection? section = context.Content(info);
                    if (section is null) continue;
                    String sectionTitle = context.SectionTitle(node, info) ?? String.Empty;
                    // A note becomes its own record with an empty Group and "!" in the Item
                    // column.
                    foreach (String note in context.Notes(section)) WriteRow(pathTitle, sectionTitle, String.Empty, "!", note);
                    if (section.Table is SystemReportTable table) {
                        List<String> headers = table.Columns.Select(c => context.Formatter.GetColumnHeader(c.Key)).ToList();
                        // The row counter restarts for every table, so the row keys start at 1 in
                        // each section.
                        Int32 rowNumber = 0;
                        foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                            rowNumber++;
                            // Table rows are flattened to one record per cell. The Group column
                            // holds the row number and the first cell's text: a row with Name "C:"
                            // and Size "100 GB" under columns Name and Size gives records ("1:
                            // C:", "Name", "C:") and ("1: C:", "Size", "100 GB").
                            String key = rowNumber.ToString(CultureInfo.InvariantCulture) + ": " + context.Value(row[0]);
                            for (Int32 c = 0; c < row.Count; c++) {
                                WriteRow(pathTitle, sectionTitle, key, headers[c], context.Value(row[c]));
                            }
                        }
                    } else {
                        foreach (SystemReportPropertyGroup group in section.Groups) {
                            String groupTitle = context.Formatter.GetGroupTitle(group) ?? String.Empty;
                            foreach (SystemReportProperty property in group.Properties) {
                                WriteRow(pathTitle, sectionTitle, groupTitle, context.Formatter.GetPropertyLabel(property.Key), context.Value(property.Value));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies quoting and spreadsheet-formula protection to one field. Quoting is decided on
        /// the unprefixed value, then the prefix is added inside any quotes.
        /// </summary>
        internal static String Quote(String value, String separator) {
            // Besides the separator, quotes and line breaks, leading or trailing whitespace forces
            // quotes so spreadsheet imports keep the spaces. With separator ";", "a;b" becomes
            // "\"a;b\"" and " x" becomes "\" x\"".
            Boolean needsQuotes = value.Contains(separator, StringComparison.Ordinal) || value.Contains('"')
                || value.Contains('\n') || value.Contains('\r')
                || (value.Length > 0 && (Char.IsWhiteSpace(value[0]) || Char.IsWhiteSpace(value[^1])));
            // Without a prefix a formula-like value
            // executes when the CSV is opened in a spreadsheet application. A value starting
            // with + or - that parses as a number is a genuine signed number and stays plain.
            if (value.Length > 0 && "=+-@".IndexOf(value[0]) >= 0
                && !Double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) {
                // A leading apostrophe makes spreadsheet programs treat the field as text.
                // "=SUM(A1)" becomes "'=SUM(A1)", while "-5" and "+1.5" parse invariantly as
                // numbers and stay unchanged.
                value = "'" + value;
            }
            // Embedded quotes are doubled inside the surrounding quotes, so a"b becomes "a""b".
            return needsQuotes ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        #endregion

        #region HTML

        /// <summary>
        /// HtmlEncode escapes markup characters such as &lt;, &gt;, &amp; and quotes, and null
        /// becomes the empty string. Every piece of report text goes through this before reaching
        /// the page.
        /// </summary>
        internal static String HtmlText(String? text) => WebUtility.HtmlEncode(text ?? String.Empty);

        // Embedded style sheet: light and dark color schemes through CSS variables,
        // a sticky navigation column, and print/narrow-screen layouts without it.
        const String HtmlStyle = """

            :root { color-scheme: light dark; --fg: #1a1a1a; --muted: #555; --bg: #fff; --line: #e5e7eb; --head: #f5f5f5; --accent: #0067c0; --warn: #b45309; --notebg: #fff7e6; }
            @media (prefers-color-scheme: dark) { :root { --fg: #f0f0f0; --muted: #aaa; --bg: #1f1f1f; --line: #383838; --head: #2a2a2a; --accent: #60cdff; --warn: #fbbf24; --notebg: #3a2f14; } }
            body { font: 14px/1.4 'Segoe UI', system-ui, sans-serif; color: var(--fg); background: var(--bg); margin: 0; display: grid; grid-template-columns: 260px 1fr; }
            header { grid-column: 1 / -1; padding: 16px 24px; border-bottom: 1px solid var(--line); }
            h1 { margin: 0; font-size: 22px; } .meta { margin: 4px 0 0; color: var(--muted); }
            nav { position: sticky; top: 0; align-self: start; max-height: 100vh; overflow: auto; padding: 12px 8px 24px 24px; border-right: 1px solid var(--line); }
            nav ul { list-style: none; margin: 0; padding: 0; } nav li.d1 { padding-left: 16px; } nav li.d0 { margin-top: 8px; font-weight: 600; }
            nav a { color: var(--fg); text-decoration: none; } nav a:hover { color: var(--accent); }
            main { padding: 8px 24px 48px; min-width: 0; }
            h2 { font-size: 19px; margin: 28px 0 8px; } h3 { font-size: 16px; margin: 22px 0 8px; } h4 { font-size: 14px; margin: 16px 0 6px; }
            table { border-collapse: collapse; width: 100%; margin-bottom: 8px; }
            th, td { text-align: left; vertical-align: top; padding: 4px 8px; border-bottom: 1px solid var(--line); overflow-wrap: anywhere; }
            table.props th { width: 34%; font-weight: normal; color: var(--muted); } table.props tr.group th { color: var(--fg); font-weight: 600; padding-top: 12px; }
            table.grid thead th { background: var(--head); font-weight: 600; position: sticky; top: 0; }
            td.warn { color: var(--warn); font-weight: 600; }
            p.note { background: var(--notebg); border-radius: 4px; padding: 6px 10px; margin: 0 0 8px; }
            p.empty { color: var(--muted); }
            @media print { body { display: block; } nav { display: none; } table.grid thead th { position: static; } section { break-inside: auto; } h2, h3 { break-after: avoid; } }
            @media (max-width: 720px) { body { display: block; } nav { display: none; } }
            """;

        /// <summary>
        /// The page is a header, a navigation list and a main column with one section element per
        /// walked node. Line ends are LF here, unlike the CRLF of the Text, CSV and NFO writers.
        /// </summary>
        static void WriteHtml(ExportContext context, Stream stream) {
            using var writer = new StreamWriter(stream, Utf8WithBom, bufferSize: -1, leaveOpen: true) { NewLine = "\n" };
            // The walk is materialized once because it is enumerated twice, for navigation and for
            // content, and both passes must give each node the same index.
            List<(SystemReportNode Node, Int32 Level, String PathTitle)> walked = Walk(context).ToList();
            // The page language is the two-letter ISO code of the formatter's culture, encoded
            // like any other text.
            String lang = context.Formatter.Culture.TwoLetterISOLanguageName;
            writer.WriteLine("<!DOCTYPE html>");
            writer.WriteLine("<html lang=\"" + HtmlText(lang) + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            // When masking is on, the page title keeps the report title and the " - " separator
            // but leaves out the machine name.
            writer.WriteLine("<title>" + HtmlText(context.Title + " - " + (context.Options.MaskSensitive ? String.Empty : context.Report.MachineName)) + "</title>");
            writer.WriteLine("<style>");
            writer.WriteLine(HtmlStyle);
            writer.WriteLine("</style></head><body>");
            writer.WriteLine("<header><h1>" + HtmlText(context.Title) + "</h1><p class=\"meta\">");
            if (!String.IsNullOrEmpty(context.Options.Generator)) writer.WriteLine(HtmlText(context.Options.Generator) + " &middot; ");
            writer.WriteLine(HtmlText(context.Options.CreatedLabel ?? "Created") + ": " + HtmlText(context.Created) + " &middot; "
                + HtmlText(context.Options.ComputerLabel ?? "Computer") + ": " + HtmlText(context.Options.MaskSensitive ? context.Formatter.MaskedText : context.Report.MachineName) + "</p></header>");
            // Navigation list: each node section gets an anchor id "nN", the list item's
            // class is its path level, and every entry links to its content.
            writer.WriteLine("<nav><ul>");
            // n numbers the nodes in walk order; link "#nN" in the navigation matches section id
            // "nN" below.
            Int32 n = 0;
            foreach ((SystemReportNode node, Int32 level, _) in walked) {
                // The list item's class carries the walk level, so "d0" marks roots and "d1" marks
                // their direct children for the style sheet.
                writer.WriteLine("<li class=\"d" + level + "\"><a href=\"#n" + (n++) + "\">" + HtmlText(context.NodeTitle(node)) + "</a></li>");
            }
            writer.WriteLine("</ul></nav><main>");
            // The counter is reset so the content pass hands out the same ids, in the same order,
            // as the navigation pass.
            n = 0;
            foreach ((SystemReportNode node, Int32 level, String pathTitle) in walked) {
                // Roots get h2, and every deeper node gets h3 whatever its depth, with the full
                // path title as its text; section titles use h4.
                String heading = level == 0 ? "h2" : "h3";
                writer.WriteLine("<section id=\"n" + (n++) + "\"><" + heading + ">" + HtmlText(pathTitle) + "</" + heading + ">");
                foreach (SystemReportSectionInfo info in node.Sections) {
                    SystemReportSection? section = context.Content(info);
                    if (section is null) continue;
                    String? sectionTitle = context.SectionTitle(node, info);
                    if (sectionTitle is not null) writer.WriteLine("<h4>" + HtmlText(sectionTitle) + "</h4>");
                    foreach (String note in context.Notes(section)) writer.WriteLine("<p class=\"note\">" + HtmlText(note) + "</p>");
                    if (section.Table is SystemReportTable table) {
                        writer.WriteLine("<table class=\"grid\"><thead><tr>"
                            + String.Concat(table.Columns.Select(c => "<th>" + HtmlText(context.Formatter.GetColumnHeader(c.Key)) + "</th>"))
                            + "</tr></thead><tbody>");
                        foreach (IReadOnlyList<SystemReportValue> row in table.Rows) {
                            writer.WriteLine("<tr>" + String.Concat(row.Select(v =>
                                "<td" + (v.IsWarning ? " class=\"warn\"" : String.Empty) + ">" + HtmlText(context.Value(v)) + "</td>")) + "</tr>");
                        }
                        writer.WriteLine("</tbody></table>");
                        // An empty table still prints its header row, followed by a dash paragraph
                        // so the reader sees it has no rows.
                        if (table.Rows.Count == 0) writer.WriteLine("<p class=\"empty\">&ndash;</p>");
                    } else {
                        // Property groups share one two-column table; a titled group adds a
                        // full-width header row, and untitled groups continue directly.
                        writer.WriteLine("<table class=\"props\">");
                        foreach (SystemReportPropertyGroup group in section.Groups) {
                            String? title = context.Formatter.GetGroupTitle(group);
                            // Empty or null group titles add no header row, so their properties
                            // simply follow the previous group.
                            if (!String.IsNullOrEmpty(title)) writer.WriteLine("<tr class=\"group\"><th colspan=\"2\">" + HtmlText(title) + "</th></tr>");
                            foreach (SystemReportProperty property in group.Properties) {
                                writer.WriteLine("<tr><th>" + HtmlText(context.Formatter.GetPropertyLabel(property.Key)) + "</th><td"
                                    + (property.Value.IsWarning ? " class=\"warn\"" : String.Empty) + ">" + HtmlText(context.Value(property.Value)) + "</td></tr>");
                            }
                        }
                        writer.WriteLine("</table>");
                    }
                }
                writer.WriteLine("</section>");
            }
            writer.WriteLine("</main></body></html>");
        }

        #endregion

        /// <summary>
        /// Per-export state: the report, the formatter that renders its labels
        /// &amp; values, the options, and the machine-identity masker when
        /// <see cref="SystemReportExportOptions.MaskSensitive"/> is on.
        /// </summary>
        sealed class ExportContext {
            /// <summary>
            /// Null when masking is off or no name is long enough; Value and Raw then skip the
            /// extra replacement.
            /// </summary>
            readonly Regex? _identity;
            public ExportContext(SystemReport report, SystemReportFormatter formatter, SystemReportExportOptions options) {
                Report = report;
                Formatter = formatter;
                Options = options;
                // The regex is built only when masking is on; without masking, machine and user
                // names stay in the output as the formatter renders them.
                _identity = options.MaskSensitive ? IdentityPattern(report.MachineName) : null;
            }

            public SystemReport Report { get; }
            public SystemReportFormatter Formatter { get; }
            public SystemReportExportOptions Options { get; }

            /// <summary>
            /// A null Title option falls back to the English default used by every format.
            /// </summary>
            public String Title => Options.Title ?? "System information";
            /// <summary>
            /// Created is local time in the formatter culture's general date and long time pattern,
            /// used for display only; JSON and XML use the UTC ISO value.
            /// </summary>
            public String Created => Report.CreatedUtc.ToLocalTime().ToString("G", Formatter.Culture);

            /// <summary>
            /// Every displayed value comes through here. The formatter gets the mask flag, and then
            /// the identity regex replaces names that remain in text not marked sensitive.
            /// </summary>
            public String Value(SystemReportValue value) {
                String text = Formatter.FormatValue(value, Options.MaskSensitive);
                return _identity is null ? text : _identity.Replace(text, Formatter.MaskedText);
            }

            // Values that are not marked sensitive can still contain identifying text,
            // so mask any whole-word occurrence of the report's machine name or the
            // current user's name (names shorter than three characters are skipped).
            static Regex? IdentityPattern(String? machineName) {
                // Collects the machine name and the current user's name as escaped alternatives.
                // With machine "PC01" and user "build" the group is (PC01|build); a name of two
                // characters, such as "ab", is skipped.
                var parts = new List<String>();
                foreach (String? name in new[] { machineName, SafeUserName() }) {
                    if (!String.IsNullOrWhiteSpace(name) && name.Trim().Length >= 3) {
                        parts.Add(Regex.Escape(name.Trim()));
                    }
                }
                // The lookarounds reject a match that touches a letter or digit, so "PC01" is
                // masked in "PC01.local" but not in "XPC01". IgnoreCase with CultureInvariant also
                // matches "pc01".
                return parts.Count == 0
                    ? null
                    : new Regex(@"(?<![\p{L}\p{N}])(" + String.Join("|", parts) + @")(?![\p{L}\p{N}])",
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            static String? SafeUserName() {
                // An InvalidOperationException from reading the user name is treated as no user
                // name, and the pattern then covers only the machine name.
                try { return Environment.UserName; } catch (InvalidOperationException) { return null; }
            }

            /// <summary>
            /// The value's typed raw payload for serializers, or null when nothing is
            /// exposed. Sensitive values never expose their raw payload when masked is on
            /// - masking the printed text but embedding the same serial number in a Json/Xml
            /// attribute would defeat the export's whole point.
            /// </summary>
            public Object? Raw(SystemReportValue value) {
                // Empty values and, under masking, sensitive values expose no raw payload, so JSON
                // writes null and XML omits the raw attribute.
                if (value.IsEmpty || (Options.MaskSensitive && value.IsSensitive)) return null;
                // Converts types that serializers cannot use directly. Enums become their names,
                // lists become lists of strings with enum items named, DateTime becomes UTC in ISO
                // "o" form, TimeSpan uses the invariant "c" form, and a Version becomes its
                // string; numbers and other values pass through unchanged.
                Object? raw = value.Raw switch {
                    Enum e => e.ToString(),
                    IEnumerable list and not String => list.Cast<Object?>().Select(i => i is Enum enumeration ? enumeration.ToString() : i?.ToString()).ToList(),
                    DateTime dt => dt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                    TimeSpan ts => ts.ToString("c", CultureInfo.InvariantCulture),
                    Version v => v.ToString(),
                    null => null,
                    _ => value.Raw
                };
                // The identity pattern also applies to the raw payload's text, so the machine or
                // user name does not reappear in the JSON or XML raw data.
                if (_identity is null) return raw;
                // Only string payloads and the string lists built above are searched for names;
                // numeric or boolean payloads pass through unchanged.
                return raw switch {
                    String s => _identity.Replace(s, Formatter.MaskedText),
                    List<String?> items => items.Select(i => i is null ? null : _identity.Replace(i, Formatter.MaskedText)).ToList(),
                    _ => raw
                };
            }

            /// <summary>
            /// Node titles go through the formatter in one place, so navigation, paths and element
            /// names all show the same label.
            /// </summary>
            public String NodeTitle(SystemReportNode node) => Formatter.GetNodeTitle(node);

            // A node with a single section of the same id has no section sub-heading - the two
            // are the same label by design; repeating it would be noise.
            public String? SectionTitle(SystemReportNode node, SystemReportSectionInfo section) =>
                node.Sections.Count > 1 || section.Id != node.Id ? Formatter.GetSectionTitle(section) : null;

            /// <summary>
            /// Returns null when the report holds no content for the section; every writer skips
            /// such sections.
            /// </summary>
            public SystemReportSection? Content(SystemReportSectionInfo info) => Report.GetSection(info);
            /// <summary>
            /// Note keys are rendered to the formatter's text lazily, once per enumeration.
            /// </summary>
            public IEnumerable<String> Notes(SystemReportSection section) => section.Notes.Select(n => Formatter.GetNoteText(n));
        }
    }
}
