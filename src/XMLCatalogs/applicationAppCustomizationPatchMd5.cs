/*
 * XmlSerializer mapping for one md5 item whose checksum is the element's text content.
 */
#pragma warning disable 1591

namespace Agent.Core.XMLCatalogs
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationAppCustomizationPatchMd5 {
        
        /// <summary>
        /// Holds the text content as a string without change; for example, an md5 element
        /// containing abc gives Value "abc".
        /// </summary>
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
#pragma warning restore 1591
