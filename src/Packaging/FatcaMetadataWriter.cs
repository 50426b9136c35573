/*
 * Writes the IDES sender file metadata document to a file. It has one root element in the
 * urn:fatca:idessenderfilemetadata namespace with nine child elements in fixed order. Eight
 * children take their values straight from the arguments, and FileCreateTs is taken from the clock
 * at call time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace FatcaNilReporter.Packaging
{
    /// <summary>
    /// Writes the IDES **Sender file metadata** XML (<c>FATCAIDESSenderFileMetadata</c>) with the fields
    /// <c>FATCAEntitySenderId</c>, <c>FATCAEntityReceiverId</c>, <c>FATCAEntCommunicationTypeCd</c>,
    /// <c>SenderFileId</c>, <c>FileFormatCd</c>, <c>BinaryEncodingSchemeCd</c>, <c>FileCreateTs</c>,
    /// <c>TaxYear</c> and <c>FileRevisionInd</c>.
    /// </summary>
    internal static class FatcaMetadataWriter
    {
        public static void WriteSenderFileMetadata(
            string metadataFilePath,
            string senderGiin,
            string receiverGiin,
            string commTypeCd,
            string senderFileIdIncludingZip,
            string fileFormatCd,
            string binaryEncodingCd,
            int taxYear,
            bool fileRevisionInd)
        {
            // UTC, to whole seconds, with a literal Z and invariant culture, so the result doesn't
            // depend on the machine's locale or time zone.
            string fileCreateTs = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);

            // Tab-indented output with an XML declaration. Newlines inside values are normalized,
            // and the file stream is closed together with the writer.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                OmitXmlDeclaration = false,
                NewLineHandling = NewLineHandling.Replace,
                CloseOutput = true
            };

            // XmlWriter.Create creates the file or overwrites an existing one at that path.
            using (XmlWriter w = XmlWriter.Create(metadataFilePath, settings))
            {
                w.WriteStartDocument();
                w.WriteStartElement("FATCAIDESSenderFileMetadata", "urn:fatca:idessenderfilemetadata");
                // Declares the xsi prefix on the root element.
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                w.WriteStartElement("FATCAEntitySenderId");
                w.WriteString(senderGiin);
                w.WriteEndElement();

                w.WriteStartElement("FATCAEntityReceiverId");
                w.WriteString(receiverGiin);
                w.WriteEndElement();

                w.WriteStartElement("FATCAEntCommunicationTypeCd");
                w.WriteString(commTypeCd);
                w.WriteEndElement();

                w.WriteStartElement("SenderFileId");
                w.WriteString(senderFileIdIncludingZip);
                w.WriteEndElement();

                w.WriteStartElement("FileFormatCd");
                w.WriteString(fileFormatCd);
                w.WriteEndElement();

                w.WriteStartElement("BinaryEncodingSchemeCd");
                w.WriteString(binaryEncodingCd);
                w.WriteEndElement();

                w.WriteStartElement("FileCreateTs");
                w.WriteString(fileCreateTs);
                w.WriteEndElement();

                w.WriteStartElement("TaxYear");
                // Invariant culture keeps the year as plain digits with no culture-specific
                // formatting.
                w.WriteString(taxYear.ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();

                w.WriteStartElement("FileRevisionInd");
                // Written as the lowercase literals true or false.
                w.WriteString(fileRevisionInd ? "true" : "false");
                w.WriteEndElement();

                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }
    }
}
