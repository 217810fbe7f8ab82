namespace VerbaPadServiceConfig.Properties {
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resources {
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VerbaPadServiceConfig.Properties.Resources", typeof(Resources).Assembly);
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

		internal static System.Drawing.Bitmap bullet_square_glass_red {
			get {
				object obj = Resources.ResourceManager.GetObject("bullet_square_glass_red", Resources.resourceCulture);
				return (System.Drawing.Bitmap)obj;
			}
		}
		internal static System.Drawing.Bitmap bullet_triangle_glass_green {
			get {
				object obj = Resources.ResourceManager.GetObject("bullet_triangle_glass_green", Resources.resourceCulture);
				return (System.Drawing.Bitmap)obj;
			}
		}
		internal static System.Drawing.Bitmap Close {
			get {
				object obj = Resources.ResourceManager.GetObject("Close", Resources.resourceCulture);
				return (System.Drawing.Bitmap)obj;
			}
		}
		internal static System.Drawing.Bitmap Gravar {
			get {
				object obj = Resources.ResourceManager.GetObject("Gravar", Resources.resourceCulture);
				return (System.Drawing.Bitmap)obj;
			}
		}
		internal static System.Drawing.Bitmap VerbaService {
			get {
				object obj = Resources.ResourceManager.GetObject("VerbaService", Resources.resourceCulture);
				return (System.Drawing.Bitmap)obj;
			}
		}
	}
}
