#pragma warning disable 1591

namespace Agent.Core.XMLCatalogs
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("application", Namespace="", IsNullable=false)]
    public class XMLCatalog {
        
        private applicationApp[] appField;
        
        private int numAppField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("app")]
        public applicationApp[] app {
            get {
                return this.appField;
            }
            set {
                this.appField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int numApp {
            get {
                return this.numAppField;
            }
            set {
                this.numAppField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationApp {
        
        private string displaynameField;
        
        private string displayversionField;
        
        private applicationAppIdentification identificationField;
        
        private string idField;
        
        private string typeField;
        
        private string nameField;
        
        private string versionField;
        
        private string languageField;
        
        private string priorityField;
        
        private applicationAppPath pathField;
        
        private applicationAppCustomization[] solutionField;
        
        private applicationAppUpdater updaterField;
        
        private applicationAppConflicts conflictsField;
        
        private applicationAppVulnerability vulnerabilityField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("conflicts")]
        public applicationAppConflicts conflicts {
            get {
                return this.conflictsField;
            }
            set {
                this.conflictsField = value;
            }
        }
        
        /// <remarks/>
        public applicationAppUpdater updater {
            get {
                return this.updaterField;
            }
            set {
                this.updaterField = value;
            }
        }
        
        /// <remarks/>
        public applicationAppPath path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        /// <remarks/>
        public applicationAppIdentification identification {
            get {
                return this.identificationField;
            }
            set {
                this.identificationField = value;
            }
        }
        
        /// <remarks/>
        public applicationAppVulnerability vulnerability {
            get {
                return this.vulnerabilityField;
            }
            set {
                this.vulnerabilityField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("customization", IsNullable=false)]
        public applicationAppCustomization[] solution {
            get {
                return this.solutionField;
            }
            set {
                this.solutionField = value;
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
        public string language {
            get {
                return this.languageField;
            }
            set {
                this.languageField = value;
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
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string displayname {
            get {
                return this.displaynameField;
            }
            set {
                this.displaynameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string displayversion {
            get {
                return this.displayversionField;
            }
            set {
                this.displayversionField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationAppUpdater {
        
        private applicationAppUpdaterCheck checkField;
        
        /// <remarks/>
        public applicationAppUpdaterCheck check {
            get {
                return this.checkField;
            }
            set {
                this.checkField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationAppUpdaterCheck {
        
        private applicationAppUpdaterCheck[] checkField;
        
        private string conditionField;

        private string friendlyNameServiceField;

        private string typeField;
        
        private string nameField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("check")]
        public applicationAppUpdaterCheck[] check {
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
        [System.Xml.Serialization.XmlAttributeAttribute("Friendlyname")]
        public string friendlyName
        {
            get
            {
                return this.friendlyNameServiceField;
            }
            set
            {
                this.friendlyNameServiceField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationAppConflicts {
        
        private applicationAppConflictsBlockers blockersField;
        
        private applicationAppConflictsUpdaters updatersField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("blockers")]
        public applicationAppConflictsBlockers Blockers {
            get {
                return this.blockersField;
            }
            set {
                this.blockersField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("updaters")]
        public applicationAppConflictsUpdaters Updaters {
            get {
                return this.updatersField;
            }
            set {
                this.updatersField = value;
            }
        }
    }
}
#pragma warning restore 1591
