/*
 * Turns an unsigned payload XML into a flat dictionary of trimmed field values under fixed keys.
 * BuildExpectedMap first renders a reporting row and framework values to XML through the payload
 * builder, then parses that XML the same way, so expected and actual maps share one shape.
 * Elements are matched by local name among direct children, and only the first match counts, so
 * namespace prefixes don't matter. The same 23 keys are always filled: a missing section or
 * element gives an empty string, never an absent key. DiffExpectedFrameworkFieldIds names the keys
 * whose values come from the framework arguments rather than the row.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using FatcaNilReporter.Domain;

namespace FatcaNilReporter.Nil
{
    /// <summary>
    /// 字段名与 <see cref="FatcaNilPayloadBuilder"/> 生成的 unsigned payload 对齐。
    /// </summary>
    public static class FatcaUnsignedPayloadFields
    {
        /// <summary>由 Excel / CSV 行 + 显式框架字段构建预期值字典（顺序无意义）。</summary>
        public static Dictionary<string, string> BuildExpectedMap(
            FatcaReportingRow row,
            string messageRefId,
            string docRefIdReportingFi,
            string docRefIdNilReport,
            DateTimeOffset timestampUtc,
            string docTypeIndic,
            string corrMessageRefId,
            string corrDocRefIdReportingFi,
            string corrDocRefIdNilReport)
        {
            // Round-tripping through the builder's XML means the expected map gets exactly the
            // same trimming and empty-value rules as a map read from a file.
            string xml = FatcaNilPayloadBuilder.BuildPayloadXml(
                row,
                messageRefId,
                docRefIdReportingFi,
                docRefIdNilReport,
                timestampUtc,
                docTypeIndic,
                corrMessageRefId,
                corrDocRefIdReportingFi,
                corrDocRefIdNilReport);

            return ExtractFromXml(xml);
        }

        /// <summary>
        /// Field ids for framework-injected values (message/doc references, timestamp, corrections).
        /// </summary>
        public static readonly HashSet<string> DiffExpectedFrameworkFieldIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "MessageRefId",
            "Timestamp",
            "DocTypeIndic_ReportingFI",
            "DocTypeIndic_NilReport",
            "DocRefId_ReportingFI",
            "DocRefId_NilReport",
            "CorrMessageRefId",
            "CorrDocRefId_ReportingFI",
            "CorrDocRefId_NilReport"
        };

        /// <summary>从 unsigned Payload XML 解析出与 <see cref="BuildExpectedMap"/> 相同形状的字典。</summary>
        public static Dictionary<string, string> ExtractFromXml(string xml)
        {
            // Null, empty or whitespace-only input is rejected here; non-empty but malformed XML
            // makes LoadXml throw instead.
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("XML is empty");

            // Whitespace nodes are kept, but every stored value is trimmed, so the extracted
            // values don't depend on indentation.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            if (root == null)
                throw new ArgumentException("No root element");

            // Keys use ordinal comparison and are case-sensitive, matching
            // DiffExpectedFrameworkFieldIds.
            var m = new Dictionary<string, string>(StringComparer.Ordinal);

            XmlElement ms = FirstChildElement(root, "MessageSpec");
            if (ms != null)
            {
                Put(m, "SendingCompanyIN", TextChild(ms, "SendingCompanyIN"));
                Put(m, "TransmittingCountry", TextChild(ms, "TransmittingCountry"));
                Put(m, "ReceivingCountry", TextChild(ms, "ReceivingCountry"));
                Put(m, "MessageType", TextChild(ms, "MessageType"));
                Put(m, "MessageRefId", TextChild(ms, "MessageRefId"));
                Put(m, "ReportingPeriod", TextChild(ms, "ReportingPeriod"));
                Put(m, "Timestamp", TextChild(ms, "Timestamp"));
                Put(m, "Warning", TextChild(ms, "Warning"));
                Put(m, "Contact", TextChild(ms, "Contact"));
            }
            else
            {
                BlankMessageSpec(m);
            }

            // Without a FATCA element, BlankReporting fills every remaining key, including
            // CorrMessageRefId, and the method returns early.
            XmlElement fatca = FirstChildElement(root, "FATCA");
            if (fatca == null)
            {
                BlankReporting(m);
                return m;
            }

            XmlElement rfi = FirstChildElement(fatca, "ReportingFI");
            // Declared outside the branches because the CorrMessageRefId fallback below needs it.
            XmlElement nil;
            if (rfi != null)
            {
                Put(m, "ResCountryCode", TextChild(rfi, "ResCountryCode"));
                Put(m, "TIN", TextChild(rfi, "TIN"));
                Put(m, "Name", TextChild(rfi, "Name"));
                XmlElement addr = FirstChildElement(rfi, "Address");
                if (addr != null)
                {
                    Put(m, "AddressCountryCode", TextChild(addr, "CountryCode"));
                    Put(m, "AddressFree", TextChild(addr, "AddressFree"));
                }
                else
                {
                    // A missing Address still writes both address keys as empty strings, so the
                    // key set stays fixed.
                    Put(m, "AddressCountryCode", "");
                    Put(m, "AddressFree", "");
                }

                Put(m, "FilerCategory", TextChild(rfi, "FilerCategory"));
                XmlElement ds = FirstChildElement(rfi, "DocSpec");
                if (ds != null)
                {
                    Put(m, "DocTypeIndic_ReportingFI", TextChild(ds, "DocTypeIndic"));
                    Put(m, "DocRefId_ReportingFI", TextChild(ds, "DocRefId"));
                    Put(m, "CorrDocRefId_ReportingFI", TextChild(ds, "CorrDocRefId"));
                }
                else
                {
                    Put(m, "DocTypeIndic_ReportingFI", "");
                    Put(m, "DocRefId_ReportingFI", "");
                    Put(m, "CorrDocRefId_ReportingFI", "");
                }
            }
            else
            {
                BlankReportingFi(m);
            }

            // NilReport is looked up on its own, so a payload without ReportingFI can still yield
            // nil-report values.
            nil = FindNilReport(fatca);
            if (nil != null)
            {
                XmlElement ds = FirstChildElement(nil, "DocSpec");
                if (ds != null)
                {
                    Put(m, "DocTypeIndic_NilReport", TextChild(ds, "DocTypeIndic"));
                    Put(m, "DocRefId_NilReport", TextChild(ds, "DocRefId"));
                    Put(m, "CorrDocRefId_NilReport", TextChild(ds, "CorrDocRefId"));
                }
                else
                {
                    Put(m, "DocTypeIndic_NilReport", "");
                    Put(m, "DocRefId_NilReport", "");
                    Put(m, "CorrDocRefId_NilReport", "");
                }

                Put(m, "NoAccountToReport", TextChild(nil, "NoAccountToReport"));
            }
            else
            {
                Put(m, "DocTypeIndic_NilReport", "");
                Put(m, "DocRefId_NilReport", "");
                Put(m, "CorrDocRefId_NilReport", "");
                Put(m, "NoAccountToReport", "");
            }

            // CorrMessageRefId comes from the ReportingFI DocSpec first and falls back to the
            // NilReport DocSpec only when that is empty. For example, if ReportingFI gives "" and
            // NilReport gives "X", the stored value is "X".
            string corrMsg = "";
            if (rfi != null)
            {
                XmlElement ds = FirstChildElement(rfi, "DocSpec");
                if (ds != null)
                    corrMsg = TextChild(ds, "CorrMessageRefId");
            }
            if (string.IsNullOrEmpty(corrMsg) && nil != null)
            {
                XmlElement ds = FirstChildElement(nil, "DocSpec");
                if (ds != null)
                    corrMsg = TextChild(ds, "CorrMessageRefId");
            }
            Put(m, "CorrMessageRefId", corrMsg);

            return m;
        }

        static void BlankMessageSpec(Dictionary<string, string> m)
        {
            Put(m, "SendingCompanyIN", "");
            Put(m, "TransmittingCountry", "");
            Put(m, "ReceivingCountry", "");
            Put(m, "MessageType", "");
            Put(m, "MessageRefId", "");
            Put(m, "ReportingPeriod", "");
            Put(m, "Timestamp", "");
            Put(m, "Warning", "");
            Put(m, "Contact", "");
        }

        static void BlankReporting(Dictionary<string, string> m)
        {
            BlankReportingFi(m);
            Put(m, "DocTypeIndic_NilReport", "");
            Put(m, "DocRefId_NilReport", "");
            Put(m, "CorrDocRefId_NilReport", "");
            Put(m, "NoAccountToReport", "");
            Put(m, "CorrMessageRefId", "");
        }

        static void BlankReportingFi(Dictionary<string, string> m)
        {
            Put(m, "ResCountryCode", "");
            Put(m, "TIN", "");
            Put(m, "Name", "");
            Put(m, "AddressCountryCode", "");
            Put(m, "AddressFree", "");
            Put(m, "FilerCategory", "");
            Put(m, "DocTypeIndic_ReportingFI", "");
            Put(m, "DocRefId_ReportingFI", "");
            Put(m, "CorrDocRefId_ReportingFI", "");
        }

        /// <summary>
        /// Null becomes "" and other values are trimmed. Writing a key again replaces its earlier
        /// value.
        /// </summary>
        static void Put(Dictionary<string, string> m, string key, string val)
        {
            m[key] = val == null ? "" : val.Trim();
        }

        /// <summary>
        /// Searches direct children only, not deeper descendants, and returns the first element
        /// whose local name matches. A null parent gives null.
        /// </summary>
        static XmlElement FirstChildElement(XmlElement parent, string localName)
        {
            if (parent == null)
                return null;
            foreach (XmlNode n in parent.ChildNodes)
            {
                if (n.NodeType != XmlNodeType.Element)
                    continue;
                var e = (XmlElement)n;
                if (LocalName(e) == localName)
                    return e;
            }

            return null;
        }

        /// <summary>
        /// Falls back to the qualified name without its prefix, so "p:Name" gives "Name".
        /// </summary>
        static string LocalName(XmlElement e)
        {
            if (!string.IsNullOrEmpty(e.LocalName))
                return e.LocalName;
            string name = e.Name;
            int i = name.IndexOf(':');
            return i < 0 ? name : name.Substring(i + 1);
        }

        static string TextChild(XmlElement parent, string localName)
        {
            var e = FirstChildElement(parent, localName);
            // InnerText joins the text of all descendants, so a child element that has nested
            // elements gives their text run together.
            return e == null ? "" : (e.InnerText ?? "").Trim();
        }

        /// <summary>
        /// Only the first ReportingGroup under FATCA is examined, and only its first direct
        /// NilReport child.
        /// </summary>
        static XmlElement FindNilReport(XmlElement fatca)
        {
            var rg = FirstChildElement(fatca, "ReportingGroup");
            if (rg == null)
                return null;

            return FirstChildElement(rg, "NilReport");
        }
    }
}
