/*
 * Streams the nil report through one XmlWriter into memory: the ftc root, a MessageSpec of sfa
 * fields, then the FATCA body with ReportingFI and a ReportingGroup holding a single NilReport.
 * Two local functions share that writer. Elem writes one text element, and DocSpec writes the
 * document block, reusing the captured docTypeIndic and corrMessageRefId for both blocks. Every
 * WriteStartElement must be closed in nesting order before the writer is disposed. Only then is
 * the buffer turned into the returned string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using FatcaNilReporter.Domain;

namespace FatcaNilReporter.Nil
{
    /// <summary>
    /// Builds the unsigned FATCA XML 2.0 nil report payload. Element names are the ones that
    /// <see cref="FatcaUnsignedPayloadFields.ExtractFromXml"/> reads back.
    /// </summary>
    public static class FatcaNilPayloadBuilder
    {
        /// <summary>
        /// Elem chooses the ftc prefix for this namespace and sfa for any other.
        /// </summary>
        private const string Ftc = "urn:oecd:ties:fatca:v2";
        private const string Sfa = "urn:oecd:ties:stffatcatypes:v2";

        /// <summary>
        /// Returns the payload as UTF-8 XML text. Warning and Contact are written only when the row
        /// has them; the Corr* elements only when they are given (amend, void).
        /// </summary>
        public static string BuildPayloadXml(
            FatcaReportingRow row,
            string messageRefId,
            string docRefIdReportingFi,
            string docRefIdNilReport,
            DateTimeOffset timestampUtc,
            string docTypeIndic,
            string? corrMessageRefId,
            string? corrDocRefIdReportingFi,
            string? corrDocRefIdNilReport)
        {
            // Only row is checked; any null string argument becomes an empty element through Elem.
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            // No byte-order mark is written, so the returned string starts with the XML
            // declaration.
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false) };
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, settings))
                {
                    void Elem(string ns, string name, string? value)
                    {
                        w.WriteStartElement(ns == Ftc ? "ftc" : "sfa", name, ns);
                        w.WriteString(value ?? "");
                        w.WriteEndElement();
                    }

                    void DocSpec(string docRefId, string? corrDocRefId)
                    {
                        w.WriteStartElement("ftc", "DocSpec", Ftc);
                        Elem(Ftc, "DocTypeIndic", docTypeIndic);
                        Elem(Ftc, "DocRefId", docRefId);
                        // A null or empty value skips these, but unlike Warning, a whitespace-only
                        // value is still written.
                        if (!string.IsNullOrEmpty(corrMessageRefId))
                            Elem(Ftc, "CorrMessageRefId", corrMessageRefId);
                        if (!string.IsNullOrEmpty(corrDocRefId))
                            Elem(Ftc, "CorrDocRefId", corrDocRefId);
                        w.WriteEndElement();
                    }

                    // Trimmed once here; every other row value is written exactly as stored.
                    string giin = row.Giin.Trim();
                    w.WriteStartDocument();
                    w.WriteStartElement("ftc", "FATCA_OECD", Ftc);
                    // Declaring sfa on the root lets every nested sfa element reuse the prefix
                    // instead of redeclaring it.
                    w.WriteAttributeString("xmlns", "sfa", null, Sfa);
                    w.WriteAttributeString("version", "2.0");

                    w.WriteStartElement("ftc", "MessageSpec", Ftc);
                    Elem(Sfa, "SendingCompanyIN", giin);
                    Elem(Sfa, "TransmittingCountry", row.TransmittingCountry);
                    Elem(Sfa, "ReceivingCountry", row.ReceivingCountry);
                    Elem(Sfa, "MessageType", row.MessageType);
                    if (!string.IsNullOrWhiteSpace(row.MessageWarning))
                        Elem(Sfa, "Warning", row.MessageWarning);
                    if (!string.IsNullOrWhiteSpace(row.MessageContact))
                        Elem(Sfa, "Contact", row.MessageContact);
                    Elem(Sfa, "MessageRefId", messageRefId);
                    Elem(Sfa, "ReportingPeriod", row.ReportingPeriod);
                    // The time is converted to UTC and cut to whole seconds with no offset, so
                    // 14:30:15.7 at +02:00 becomes 12:30:15.
                    Elem(Sfa, "Timestamp", timestampUtc.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture));
                    w.WriteEndElement();

                    w.WriteStartElement("ftc", "FATCA", Ftc);
                    w.WriteStartElement("ftc", "ReportingFI", Ftc);
                    Elem(Sfa, "ResCountryCode", row.ResCountryCode);
                    Elem(Sfa, "TIN", giin);
                    Elem(Sfa, "Name", row.FiName);
                    w.WriteStartElement("sfa", "Address", Sfa);
                    Elem(Sfa, "CountryCode", row.AddressCountryCode);
                    Elem(Sfa, "AddressFree", row.AddressFree);
                    w.WriteEndElement();
                    Elem(Ftc, "FilerCategory", row.FilerCategory);
                    DocSpec(docRefIdReportingFi, corrDocRefIdReportingFi);
                    w.WriteEndElement();

                    w.WriteStartElement("ftc", "ReportingGroup", Ftc);
                    w.WriteStartElement("ftc", "NilReport", Ftc);
                    DocSpec(docRefIdNilReport, corrDocRefIdNilReport);
                    // A nil report always states that it has no account to report.
                    Elem(Ftc, "NoAccountToReport", "yes");
                    w.WriteEndElement();
                    w.WriteEndElement();

                    // Closes FATCA, then the FATCA_OECD root.
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }

                // The writer's using block has ended above, so its buffered output is flushed into
                // ms before it is read.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
