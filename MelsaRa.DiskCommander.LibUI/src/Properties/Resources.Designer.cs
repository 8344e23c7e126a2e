namespace MelsaRa.DiskCommander.LibUI.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.DiskCommander.LibUI.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Files (*.txt;*.log;*.rtf)|*.txt;*.log;*.rtf|All Files (*.*)|*.*.
        /// </summary>
        public static string BrowseForFile_OpenFile_Filter {
            get {
                return ResourceManager.GetString("BrowseForFile_OpenFile_Filter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open File.
        /// </summary>
        public static string BrowseForFile_OpenFile_Title {
            get {
                return ResourceManager.GetString("BrowseForFile_OpenFile_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Bytes.
        /// </summary>
        public static string Converter_Bytes {
            get {
                return ResourceManager.GetString("Converter_Bytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} GB.
        /// </summary>
        public static string Converter_GB {
            get {
                return ResourceManager.GetString("Converter_GB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} KB.
        /// </summary>
        public static string Converter_KB {
            get {
                return ResourceManager.GetString("Converter_KB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} MB.
        /// </summary>
        public static string Converter_MB {
            get {
                return ResourceManager.GetString("Converter_MB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} TB.
        /// </summary>
        public static string Converter_TB {
            get {
                return ResourceManager.GetString("Converter_TB", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 1 hour ago.
        /// </summary>
        public static string DateTime_1HourAgo {
            get {
                return ResourceManager.GetString("DateTime_1HourAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 minute ago.
        /// </summary>
        public static string DateTime_1MinuteAgo {
            get {
                return ResourceManager.GetString("DateTime_1MinuteAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty.
        /// </summary>
        public static string DateTime_Empty {
            get {
                return ResourceManager.GetString("DateTime_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Just now.
        /// </summary>
        public static string DateTime_JustNow {
            get {
                return ResourceManager.GetString("DateTime_JustNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} days ago.
        /// </summary>
        public static string DateTime_nDaysAgo {
            get {
                return ResourceManager.GetString("DateTime_nDaysAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} hours ago.
        /// </summary>
        public static string DateTime_nHoursAgo {
            get {
                return ResourceManager.GetString("DateTime_nHoursAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} minutes ago.
        /// </summary>
        public static string DateTime_nMinutesAgo {
            get {
                return ResourceManager.GetString("DateTime_nMinutesAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} weeks ago.
        /// </summary>
        public static string DateTime_nWeeksAgo {
            get {
                return ResourceManager.GetString("DateTime_nWeeksAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yesterday.
        /// </summary>
        public static string DateTime_Yesterday {
            get {
                return ResourceManager.GetString("DateTime_Yesterday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Encoding.
        /// </summary>
        public static string FilePreview_Encoding {
            get {
                return ResourceManager.GetString("FilePreview_Encoding", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The image file is not accessible. Check if the file exists and if you have permission to access it..
        /// </summary>
        public static string FilePreview_ErrorLoading_Message {
            get {
                return ResourceManager.GetString("FilePreview_ErrorLoading_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image Not Accessible.
        /// </summary>
        public static string FilePreview_ErrorLoading_Title {
            get {
                return ResourceManager.GetString("FilePreview_ErrorLoading_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while loading the file for hex view..
        /// </summary>
        public static string FilePreview_ErrorLoadingHex_Message {
            get {
                return ResourceManager.GetString("FilePreview_ErrorLoadingHex_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An unknown error has occurred.
        /// </summary>
        public static string FilePreview_ErrorLoadingHex_Title {
            get {
                return ResourceManager.GetString("FilePreview_ErrorLoadingHex_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The file could not be found. Please check if the file still exists..
        /// </summary>
        public static string FilePreview_FileNotFound_Message {
            get {
                return ResourceManager.GetString("FilePreview_FileNotFound_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File Not Found.
        /// </summary>
        public static string FilePreview_FileNotFound_Title {
            get {
                return ResourceManager.GetString("FilePreview_FileNotFound_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This file is too large for image preview. Maximum supported size is 50MB .
        /// </summary>
        public static string FilePreview_FileTooLarge_Message {
            get {
                return ResourceManager.GetString("FilePreview_FileTooLarge_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image Too Large.
        /// </summary>
        public static string FilePreview_FileTooLarge_Title {
            get {
                return ResourceManager.GetString("FilePreview_FileTooLarge_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Mode.
        /// </summary>
        public static string FilePreview_Footer_ViewMode {
            get {
                return ResourceManager.GetString("FilePreview_Footer_ViewMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File.
        /// </summary>
        public static string FilePreview_Header_File {
            get {
                return ResourceManager.GetString("FilePreview_Header_File", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No file loaded.
        /// </summary>
        public static string FilePreview_Header_NoFileLoaded {
            get {
                return ResourceManager.GetString("FilePreview_Header_NoFileLoaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ({0}x{1} px).
        /// </summary>
        public static string FilePreview_ImageDimensions {
            get {
                return ResourceManager.GetString("FilePreview_ImageDimensions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Switch to a text or hex view for this file..
        /// </summary>
        public static string FilePreview_InvalidViewMode_Image_Message {
            get {
                return ResourceManager.GetString("FilePreview_InvalidViewMode_Image_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please change the view mode..
        /// </summary>
        public static string FilePreview_InvalidViewMode_Image_Title {
            get {
                return ResourceManager.GetString("FilePreview_InvalidViewMode_Image_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Switch to a text or hex view for this file.
        /// </summary>
        public static string FilePreview_InvalidViewMode_RTF_Message {
            get {
                return ResourceManager.GetString("FilePreview_InvalidViewMode_RTF_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading: {0}....
        /// </summary>
        public static string FilePreview_Loading_Message {
            get {
                return ResourceManager.GetString("FilePreview_Loading_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading File....
        /// </summary>
        public static string FilePreview_Loading_Title {
            get {
                return ResourceManager.GetString("FilePreview_Loading_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select a file from the explorer panel..
        /// </summary>
        public static string FilePreview_NoFile_Message {
            get {
                return ResourceManager.GetString("FilePreview_NoFile_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No File Selected.
        /// </summary>
        public static string FilePreview_NoFile_Title {
            get {
                return ResourceManager.GetString("FilePreview_NoFile_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preview limited to first 64KB of file.
        /// </summary>
        public static string FilePreview_PreviewLimited {
            get {
                return ResourceManager.GetString("FilePreview_PreviewLimited", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RTF Document.
        /// </summary>
        public static string FilePreview_RTFDocument {
            get {
                return ResourceManager.GetString("FilePreview_RTFDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Showing {0} of {1} bytes.
        /// </summary>
        public static string FilePreview_ShowingBytes {
            get {
                return ResourceManager.GetString("FilePreview_ShowingBytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to   Hex.
        /// </summary>
        public static string FilePreview_ViewMode_Hex {
            get {
                return ResourceManager.GetString("FilePreview_ViewMode_Hex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to   Image.
        /// </summary>
        public static string FilePreview_ViewMode_Image {
            get {
                return ResourceManager.GetString("FilePreview_ViewMode_Image", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to   Rich Text.
        /// </summary>
        public static string FilePreview_ViewMode_RichText {
            get {
                return ResourceManager.GetString("FilePreview_ViewMode_RichText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to   Text.
        /// </summary>
        public static string FilePreview_ViewMode_Text {
            get {
                return ResourceManager.GetString("FilePreview_ViewMode_Text", resourceCulture);
            }
        }
    }
}
