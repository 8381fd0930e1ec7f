/*
 * XmlSerializer mapping for a recursive check element used in identification. Besides the type,
 * condition, name, arch and servicepack attributes it shares with the customization check, it
 * carries path and value attributes. Every attribute is kept as text and is null when missing.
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
    public class applicationAppIdentificationCheck {
        
        /// <summary>
        /// Recursive: child check elements become entries of this same type, directly under this
        /// element with no wrapper, in document order.
        /// </summary>
        private applicationAppIdentificationCheck[] checkField;
        
        /// <summary>
        /// Free-form text; nothing in this class checks it against a fixed set of type names.
        /// </summary>
        private string typeField;
        
        private string conditionField;
        
        private string nameField;
        
        private string archField;
        
        private string servicepackField;
        
        /// <summary>
        /// Path attribute text as written; no path or registry handling happens in this class.
        /// </summary>
        private string pathField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("check")]
        public applicationAppIdentificationCheck[] check {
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
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                // Inside this setter, value is the setter's implicit argument, not the property
                // named value, so the incoming attribute text is what gets stored.
                this.valueField = value;
            }
        }
    }
}
#pragma warning restore 1591
