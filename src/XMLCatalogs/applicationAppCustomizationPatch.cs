/*
 * XmlSerializer mapping for one patch entry: four nested parts (check, checksums,
 * installparameters, installparams) plus eight attributes. Every attribute, including version and
 * the auto, uninstall and require ones, is kept as raw text, so any parsing, comparison or
 * validation is left to the code that reads the object.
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
    public class applicationAppCustomizationPatch {
        
        /// <summary>
        /// One nested check element, which may contain more checks; null when absent.
        /// </summary>
        private applicationAppCustomizationPatchCheck checkField;
        
        /// <summary>
        /// Maps to a checksums wrapper element whose md5 children become the items; for example,
        /// two md5 children give an array of length 2.
        /// </summary>
        private applicationAppCustomizationPatchMd5[] checksumsField;
        
        /// <summary>
        /// A single installparameters element carrying an exitcode attribute and text, separate
        /// from the installparams list below.
        /// </summary>
        private applicationAppCustomizationPatchInstallparameters installparametersField;
        
        /// <summary>
        /// Maps to an installparams wrapper element whose param children become the items, each
        /// with cmd, priority and text.
        /// </summary>
        private applicationAppCustomizationPatchParam[] installparamsField;
        
        /// <summary>
        /// This and each attribute field below stay null when the attribute is missing from the
        /// element.
        /// </summary>
        private string idField;
        
        private string urlField;
        
        /// <summary>
        /// Kept as text, so comparing versions needs parsing by the reader; as strings, "10" sorts
        /// before "9".
        /// </summary>
        private string versionField;
        
        /// <summary>
        /// Separate from the checksums list; an element can carry both the md5 attribute and md5
        /// items.
        /// </summary>
        private string md5Field;
        
        private string uninstallField;
        
        /// <summary>
        /// Held as raw text; no conversion to bool happens here, so readers compare the string
        /// themselves.
        /// </summary>
        private string autoField;
        
        private string requireflaggingField;
        
        private string requiremd5checkField;
        
        /// <remarks/>
        public applicationAppCustomizationPatchCheck check {
            get {
                return this.checkField;
            }
            set {
                this.checkField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("md5", IsNullable=false)]
        public applicationAppCustomizationPatchMd5[] checksums {
            get {
                return this.checksumsField;
            }
            set {
                this.checksumsField = value;
            }
        }
        
        /// <remarks/>
        public applicationAppCustomizationPatchInstallparameters installparameters {
            get {
                return this.installparametersField;
            }
            set {
                this.installparametersField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("param", IsNullable=false)]
        public applicationAppCustomizationPatchParam[] installparams {
            get {
                return this.installparamsField;
            }
            set {
                this.installparamsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string url {
            get {
                return this.urlField;
            }
            set {
                this.urlField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string md5 {
            get {
                return this.md5Field;
            }
            set {
                this.md5Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string uninstall {
            get {
                return this.uninstallField;
            }
            set {
                this.uninstallField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string auto {
            get {
                return this.autoField;
            }
            set {
                this.autoField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string requireflagging {
            get {
                return this.requireflaggingField;
            }
            set {
                this.requireflaggingField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string requiremd5check {
            get {
                return this.requiremd5checkField;
            }
            set {
                this.requiremd5checkField = value;
            }
        }
    }
}
#pragma warning restore 1591
