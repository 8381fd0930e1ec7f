/*
 * XmlSerializer mapping for one param item: cmd and priority attributes plus text content.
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
    public class applicationAppCustomizationPatchParam {
        
        /// <summary>
        /// cmd attribute text; null when the attribute is missing.
        /// </summary>
        private string cmdField;
        
        /// <summary>
        /// Kept as a string, so ordering params by it needs parsing; as strings, "10" sorts before
        /// "2".
        /// </summary>
        private string priorityField;
        
        /// <summary>
        /// Element text; a param with cmd="a", priority="1" and content x gives cmd "a", priority
        /// "1" and Value "x".
        /// </summary>
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cmd {
            get {
                return this.cmdField;
            }
            set {
                this.cmdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
            }
        }
        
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
