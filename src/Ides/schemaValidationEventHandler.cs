/*
 * Schema validation callback that, unlike ValidationEventHandler, returns a string.
 */
using System.Xml.Schema;

namespace FatcaNilReporter.Ides
{
    public delegate string schemaValidationEventHandler(object sender, ValidationEventArgs e);
}
