/*
 * Describes the XML document that is written to and read back from the license file: a root
 * element in a fixed namespace, with the COA, product code and hardware id as child elements.
 */
using System.Xml.Serialization;

namespace ZennoLix.Panda
{
    [XmlRoot(ElementName = "licenseRequest", Namespace = "http://schemas.adfotain.org/manager-express-1.0")]
    public class LicenseRequestXml
    {
        /// <summary>
        /// LicenseService passes this constant when it serializes the object, so the written root
        /// element carries the same namespace that the XmlRoot attribute expects when the file is
        /// read back.
        /// </summary>
        public const string Namespace = "http://schemas.adfotain.org/manager-express-1.0";

        [XmlElement("coa")]
        public string Coa
        {
            get;
            set;
        }

        [XmlElement("productCode")]
        public string ProductCode
        {
            get;
            set;
        }

        [XmlElement("hardwareId")]
        public string HardwareId
        {
            get;
            set;
        }
    }
}
