/*
 * XmlSerializer mapping for a check element that may contain further check elements, forming a
 * tree of any depth. Each node's type, condition, name, arch and servicepack attributes are kept
 * as strings.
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
    public class applicationAppCustomizationPatchCheck {
        
        /// <summary>
        /// Recursive: each child check element becomes an entry of this same type, placed directly
        /// under this element with no wrapper, in document order.
        /// </summary>
        private applicationAppCustomizationPatchCheck[] checkField;
        
        /// <summary>
        /// type and condition are free-form strings; nothing in this class limits their values.
        /// </summary>
        private string typeField;
        
        private string conditionField;
        
        private string nameField;
        
        /// <summary>
        /// arch and servicepack are plain text too, and null when the attribute is missing. Unlike
        /// the identification check type, this one has no path or value attribute.
        /// </summary>
        private string archField;
        
        private string servicepackField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("check")]
        public applicationAppCustomizationPatchCheck[] check {
            get {
                return this.checkField;
            }
            set {
                this.checkField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string condition {
            get {
                return this.conditionField;
            }
            set {
                this.conditionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string arch {
            get {
                return this.archField;
            }
            set {
                this.archField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string servicepack {
            get {
                return this.servicepackField;
            }
            set {
                this.servicepackField = value;
            }
        }
    }
}
#pragma warning restore 1591
