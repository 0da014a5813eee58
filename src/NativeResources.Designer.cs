#pragma warning disable 1591

namespace LanroRo {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class NativeResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NativeResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LanroRo.NativeResources", typeof(NativeResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static byte[] CEIS1602167783Cer {
            get {
                object obj = ResourceManager.GetObject("CEIS1602167783Cer", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] CEIS1602167783Pfx {
            get {
                object obj = ResourceManager.GetObject("CEIS1602167783Pfx", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static System.Drawing.Bitmap close {
            get {
                object obj = ResourceManager.GetObject("close", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static byte[] GlobalSign_Non_Public_Root_CA_R2 {
            get {
                object obj = ResourceManager.GetObject("GlobalSign_Non_Public_Root_CA_R2", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] GlobalSign_Non_Public_SHA256_CA_G3 {
            get {
                object obj = ResourceManager.GetObject("GlobalSign_Non_Public_SHA256_CA_G3", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string phrase {
            get {
                return ResourceManager.GetString("phrase", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
