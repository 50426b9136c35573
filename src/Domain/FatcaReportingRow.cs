/*
 * Holds one reporting entity's settings as plain strings. The constructor copies its twenty-one
 * arguments into get-only properties, which never change afterward. No value is checked or trimmed
 * here, so whatever the caller passes is what readers see.
 */
namespace FatcaNilReporter.Domain
{
    /// <summary>
    /// One row of <c>fatca_reporting_entity.xlsx</c>, one property per header column, in sheet
    /// column order. Values are the trimmed cell text; empty cells are "".
    /// </summary>
    public sealed class FatcaReportingRow
    {
        /// <summary>
        /// All parameters are strings taken by position, so two swapped arguments still compile.
        /// Keep each call's argument order matched to this list.
        /// </summary>
        public FatcaReportingRow(
            string giin, string fiName, string resCountryCode, string addressCountryCode,
            string addressFree, string filerCategory, string transmittingCountry, string receivingCountry,
            string messageType, string reportingPeriod, string messageWarning, string messageContact,
            string taxYear, string fatcaEntityReceiverId, string fatcaEntCommunicationTypeCd,
            string ffiPrivateKeyPath, string ffiPrivateKeyPassphrase, string ffiCertificatePath,
            string irsCertificatePath, string recordLabel, string notes)
        {
            Giin = giin;
            FiName = fiName;
            ResCountryCode = resCountryCode;
            AddressCountryCode = addressCountryCode;
            AddressFree = addressFree;
            FilerCategory = filerCategory;
            TransmittingCountry = transmittingCountry;
            ReceivingCountry = receivingCountry;
            MessageType = messageType;
            ReportingPeriod = reportingPeriod;
            MessageWarning = messageWarning;
            MessageContact = messageContact;
            TaxYear = taxYear;
            FatcaEntityReceiverId = fatcaEntityReceiverId;
            FatcaEntCommunicationTypeCd = fatcaEntCommunicationTypeCd;
            FfiPrivateKeyPath = ffiPrivateKeyPath;
            FfiPrivateKeyPassphrase = ffiPrivateKeyPassphrase;
            FfiCertificatePath = ffiCertificatePath;
            IrsCertificatePath = irsCertificatePath;
            RecordLabel = recordLabel;
            Notes = notes;
        }

        /// <summary>
        /// This is the key of the table's GIIN lookup, which matches without regard to case.
        /// FatcaNilPayloadBuilder trims it and writes it as both SendingCompanyIN and TIN.
        /// </summary>
        public string Giin { get; }
        public string FiName { get; }
        public string ResCountryCode { get; }
        public string AddressCountryCode { get; }
        public string AddressFree { get; }
        public string FilerCategory { get; }
        public string TransmittingCountry { get; }
        public string ReceivingCountry { get; }
        public string MessageType { get; }
        public string ReportingPeriod { get; }
        /// <summary>
        /// An empty or whitespace value makes FatcaNilPayloadBuilder leave Warning out, and
        /// MessageContact works the same way for Contact.
        /// </summary>
        public string MessageWarning { get; }
        public string MessageContact { get; }
        /// <summary>
        /// Kept as text; the tests' package helper runs it through int.Parse.
        /// </summary>
        public string TaxYear { get; }
        public string FatcaEntityReceiverId { get; }
        public string FatcaEntCommunicationTypeCd { get; }
        /// <summary>
        /// Paths such as certs/entity1_ffi_key.pem are relative, so they resolve against the
        /// current working folder.
        /// </summary>
        public string FfiPrivateKeyPath { get; }
        public string FfiPrivateKeyPassphrase { get; }
        public string FfiCertificatePath { get; }
        public string IrsCertificatePath { get; }
        public string RecordLabel { get; }
        public string Notes { get; }
    }
}
