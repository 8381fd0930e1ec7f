/*
 * XmlSerializer mapping for an element whose repeated patch children are collected into an array.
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
    public class applicationAppCustomization {
        
        /// <summary>
        /// XmlElement on an array maps each patch child directly, with no wrapper element between
        /// them, and keeps them in document order.
        /// </summary>
        private applicationAppCustomizationPatch[] patchField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("patch")]
        public applicationAppCustomizationPatch[] patch {
            get {
                return this.patchField;
            }
            set {
                this.patchField = value;
            }
        }
    }
}
#pragma warning restore 1591
