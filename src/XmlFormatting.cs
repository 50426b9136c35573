/*
 * Re-indents an XML string by parsing it into an XmlDocument and writing it back with two-space
 * indentation and CRLF line breaks. Any parse or write failure returns the input unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace FatcaNilReporter
{
    internal static class XmlFormatting
    {
        /// <summary>
        /// 缩进的 XML 格式化（UTF-8 / 两空格缩进），失败时返回原始文本。
        /// </summary>
        public static string PrettyPrint(string xml)
        {
            // Null comes back as "", and blank text is returned as it is.
            if (string.IsNullOrWhiteSpace(xml))
                return xml ?? "";
            try
            {
                // Insignificant whitespace is dropped on load, so the old indentation is replaced
                // rather than layered under the new.
                var doc = new XmlDocument { PreserveWhitespace = false };
                doc.LoadXml(xml.Trim());
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace,
                    OmitXmlDeclaration = false,
                    Encoding = new UTF8Encoding(false),
                    CloseOutput = true
                };
                using (var ms = new MemoryStream())
                {
                    // The writer is disposed before ToArray so its buffered output reaches the
                    // stream; ToArray still works after the stream is closed.
                    using (var writer = XmlWriter.Create(ms, settings))
                    {
                        doc.Save(writer);
                    }

                    // The encoding was set without a BOM, so the resulting string does not begin
                    // with a U+FEFF character.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch
            {
                return xml!;
            }
        }

    }
}
