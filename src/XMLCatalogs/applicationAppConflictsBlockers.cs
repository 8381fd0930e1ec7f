#pragma warning disable 1591

namespace Agent.Core.XMLCatalogs
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationAppConflictsBlockers {
        
        /// <summary>
        /// Remains null after deserialization when the element has no check child.
        /// </summary>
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
}
#pragma warning restore 1591
