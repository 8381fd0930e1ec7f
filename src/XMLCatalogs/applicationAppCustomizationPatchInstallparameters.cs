/*
 * XmlSerializer mapping for an element with an exitcode attribute and a text body.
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
    public class applicationAppCustomizationPatchInstallparameters {
        
        /// <summary>
        /// Kept as text; for example, exitcode="0" yields the string "0", not a number, so readers
        /// parse it themselves.
        /// </summary>
        private string exitcodeField;
        
        /// <summary>
        /// XmlText places the element's character content here, next to the exitcode attribute.
        /// </summary>
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string exitcode {
            get {
                return this.exitcodeField;
            }
            set {
                this.exitcodeField = value;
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
