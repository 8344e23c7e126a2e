//------------------------------------------------------------------------------
// Strongly typed access to Strings.resx, in the form the resource generator writes.
//------------------------------------------------------------------------------

#nullable enable

namespace EventViewerNET {
    /// <summary>The viewer's texts; App sets <see cref="Culture"/> from /LANG:.</summary>
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public class Strings {
        private static global::System.Resources.ResourceManager? resourceMan;

        private static global::System.Globalization.CultureInfo? resourceCulture;

        internal Strings() {
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("EventViewerNET.Strings", typeof(Strings).Assembly);

        /// <summary>The culture the texts are looked up for; null for the current UI culture.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo? Culture {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>(All sources)</summary>
        public static string AllSources => ResourceManager.GetString("AllSources", resourceCulture) ?? "AllSources";

        /// <summary>Event Viewer</summary>
        public static string AppTitle => ResourceManager.GetString("AppTitle", resourceCulture) ?? "AppTitle";

        /// <summary>Open…</summary>
        public static string OpenFile => ResourceManager.GetString("OpenFile", resourceCulture) ?? "OpenFile";

        /// <summary>Event log files (*.evtx)|*.evtx|All files (*.*)|*.*</summary>
        public static string OpenFileFilter => ResourceManager.GetString("OpenFileFilter", resourceCulture) ?? "OpenFileFilter";
    }
}
