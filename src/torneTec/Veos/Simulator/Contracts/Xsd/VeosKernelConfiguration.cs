/*
 * XML-serializable data holder for a version, a root directory path, an executable path, a kernel
 * service port and a remote access flag, stored in a fixed XML namespace. Each property reads and
 * writes its backing field directly, with no validation.
 */
using System;

namespace torneTec.Veos.Simulator.Contracts.Xsd
{
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tornetec.de/VEOS/4.5")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://tornetec.de/VEOS/4.5", IsNullable=false)]
    public class VeosKernelConfiguration {
        
        /// <summary>
        /// The string fields stay null until a value is set or read from XML.
        /// </summary>
        private string versionField;
        
        private string rootDirectoryPathField;
        
        private string executablePathField;
        
        /// <summary>
        /// Defaults to 0 when never set or missing from the XML.
        /// </summary>
        private int veosKernelServicePortField;
        
        /// <summary>
        /// Defaults to false when never set or missing from the XML.
        /// </summary>
        private bool remoteAccessEnabledField;
        
        /// <remarks/>
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public string RootDirectoryPath {
            get {
                return this.rootDirectoryPathField;
            }
            set {
                this.rootDirectoryPathField = value;
            }
        }
        
        /// <remarks/>
        public string ExecutablePath {
            get {
                return this.executablePathField;
            }
            set {
                this.executablePathField = value;
            }
        }
        
        /// <remarks/>
        public int VeosKernelServicePort {
            get {
                return this.veosKernelServicePortField;
            }
            set {
                this.veosKernelServicePortField = value;
            }
        }
        
        /// <remarks/>
        public bool RemoteAccessEnabled {
            get {
                return this.remoteAccessEnabledField;
            }
            set {
                this.remoteAccessEnabledField = value;
            }
        }

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances while reading
		/// XML. This one leaves every field at its default.
		/// </summary>
		public VeosKernelConfiguration()
		{

		}
    }
}
