/*
 * Two-valued signature kind choice: Enveloping or NonXML.
 */
namespace FatcaNilReporter.Ides
{
    public enum XmlSignatureType
    {
        Enveloping,
        NonXML
    }
}
