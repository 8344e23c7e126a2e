namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {

        // Texts the XAML of the disk statistics page and the drive information dialog name.

        public static string Close => ResourceManager.GetString("Close", resourceCulture);

        public static string FreeUpSpaceIntro_ConditionCheck_Text => ResourceManager.GetString("FreeUpSpaceIntro_ConditionCheck_Text", resourceCulture);

        public static string FreeUpSpaceIntro_StartButton_Content => ResourceManager.GetString("FreeUpSpaceIntro_StartButton_Content", resourceCulture);

        public static string FreeUpSpaceIntro_CleanupButton_Content => ResourceManager.GetString("FreeUpSpaceIntro_CleanupButton_Content", resourceCulture);

        public static string Live_AllFiles => ResourceManager.GetString("Live_AllFiles", resourceCulture);

        public static string Map_StorageClasses_Header => ResourceManager.GetString("Map_StorageClasses_Header", resourceCulture);
    }
}
