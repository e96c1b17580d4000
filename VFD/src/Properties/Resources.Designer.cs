namespace VFD.Properties {
    
    
    /// <summary>
    ///   The form's images, read from Resources.resx (all of them one blank placeholder for now).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("VFD.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap Bt_RD_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_RD_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_RD_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_RD_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_RFV_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_RFV_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_RFV_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_RFV_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_STV_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_STV_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_STV_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_STV_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Send_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Send_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Send_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Send_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Clear_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Clear_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Clear_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Clear_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Exit_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Exit_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_Exit_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_Exit_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_USB_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_USB_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_USB_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_USB_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_CON_a {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_CON_a", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Bt_CON_b {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Bt_CON_b", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap headline {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("headline", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Background_01 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Background_01", resourceCulture)));
            }
        }
    }
}
