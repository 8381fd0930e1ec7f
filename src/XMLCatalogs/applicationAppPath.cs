/*
 * XmlSerializer mapping for an element with regkey and suffix attributes, both kept as strings.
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
    public class applicationAppPath {
        
        /// <summary>
        /// regkey text as written in the XML; no registry lookup or joining with suffix happens in
        /// this class.
        /// </summary>
        private string regkeyField;
        
        /// <summary>
        /// Null when the attribute is missing; for example, an element with only regkey="k" sets
        /// regkey to "k" and leaves suffix null.
        /// </summary>
        private string suffixField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string regkey {
            get {
                return this.regkeyField;
            }
            set {
                this.regkeyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string suffix {
            get {
                return this.suffixField;
            }
            set {
                this.suffixField = value;
            }
        }
    }
}
#pragma warning restore 1591
