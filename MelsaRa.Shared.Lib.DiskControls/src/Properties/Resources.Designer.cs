//------------------------------------------------------------------------------
// Strongly typed access to Properties/Resources.resx (kept in step with the resx by hand).
//------------------------------------------------------------------------------

#nullable enable

using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.Lib.DiskControls.Properties;

/// <summary>The texts of the disk controls; public so that XAML can reach them with x:Static.</summary>
public class Resources
{
    private static ResourceManager? resourceMan;

    /// <summary>The manager of the texts (base name MelsaRa.Shared.Lib.DiskControls.Properties.Resources).</summary>
    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("MelsaRa.Shared.Lib.DiskControls.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Overrides the UI culture for the lookups; null uses the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    private static string GetString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string BackupDestinations_AddCardSubtitle => GetString("BackupDestinations_AddCardSubtitle");

    public static string BackupDestinations_AddCardSubtitle_NoCloud => GetString("BackupDestinations_AddCardSubtitle_NoCloud");

    public static string BackupDestinations_Badge_Encrypted => GetString("BackupDestinations_Badge_Encrypted");

    public static string BackupDestinations_Badge_NotEncrypted => GetString("BackupDestinations_Badge_NotEncrypted");

    public static string BackupDestinations_CapacityUnknown => GetString("BackupDestinations_CapacityUnknown");

    public static string BackupDestinations_ConnectionFailed => GetString("BackupDestinations_ConnectionFailed");

    public static string BackupDestinations_ConnectionFailed_AuthFailed => GetString("BackupDestinations_ConnectionFailed_AuthFailed");

    public static string BackupDestinations_ConnectionFailed_BucketNotFound => GetString("BackupDestinations_ConnectionFailed_BucketNotFound");

    public static string BackupDestinations_ConnectionFailed_CertificateError => GetString("BackupDestinations_ConnectionFailed_CertificateError");

    public static string BackupDestinations_ConnectionFailed_HostUnreachable => GetString("BackupDestinations_ConnectionFailed_HostUnreachable");

    public static string BackupDestinations_ConnectionFailed_NoWritePermission => GetString("BackupDestinations_ConnectionFailed_NoWritePermission");

    public static string BackupDestinations_ConnectionFailed_PathNotFound => GetString("BackupDestinations_ConnectionFailed_PathNotFound");

    public static string BackupDestinations_ConnectionFailed_QuotaExceeded => GetString("BackupDestinations_ConnectionFailed_QuotaExceeded");

    public static string BackupDestinations_ConnectionFailed_Timeout => GetString("BackupDestinations_ConnectionFailed_Timeout");

    public static string BackupDestinations_ConnectionSuccessful => GetString("BackupDestinations_ConnectionSuccessful");

    public static string BackupDestinations_ConnectionSuccessful_Region => GetString("BackupDestinations_ConnectionSuccessful_Region");

    public static string BackupDestinations_Drive_Kind_Fixed => GetString("BackupDestinations_Drive_Kind_Fixed");

    public static string BackupDestinations_Drive_Kind_Network => GetString("BackupDestinations_Drive_Kind_Network");

    public static string BackupDestinations_Drive_Kind_Removable => GetString("BackupDestinations_Drive_Kind_Removable");

    public static string BackupDestinations_Drive_Tag_NotEnoughSpace => GetString("BackupDestinations_Drive_Tag_NotEnoughSpace");

    public static string BackupDestinations_Drive_Tag_Recommended => GetString("BackupDestinations_Drive_Tag_Recommended");

    public static string BackupDestinations_Drive_Tag_SameAsSource => GetString("BackupDestinations_Drive_Tag_SameAsSource");

    public static string BackupDestinations_FreeOfTotal => GetString("BackupDestinations_FreeOfTotal");

    public static string BackupDestinations_Legend_Backups => GetString("BackupDestinations_Legend_Backups");

    public static string BackupDestinations_Primary => GetString("BackupDestinations_Primary");

    public static string BackupDestinations_Remove => GetString("BackupDestinations_Remove");

    public static string BackupDestinations_RemoveConfirm => GetString("BackupDestinations_RemoveConfirm");

    public static string BackupDestinations_Status_Available => GetString("BackupDestinations_Status_Available");

    public static string BackupDestinations_Status_NotAvailable => GetString("BackupDestinations_Status_NotAvailable");

    public static string BackupDestinations_TestingConnection => GetString("BackupDestinations_TestingConnection");

    public static string BackupDestinations_ThisBackup => GetString("BackupDestinations_ThisBackup");

    public static string BackupDestinations_Type_LocalFolder => GetString("BackupDestinations_Type_LocalFolder");

    public static string BackupDestinations_Type_LocalFolder_Desc => GetString("BackupDestinations_Type_LocalFolder_Desc");

    public static string BackupDestinations_Type_NetworkShare => GetString("BackupDestinations_Type_NetworkShare");

    public static string BackupDestinations_Type_S3Compatible => GetString("BackupDestinations_Type_S3Compatible");

    public static string BackupDestinations_Type_WebDav => GetString("BackupDestinations_Type_WebDav");

    public static string BackupSource_EmptyText => GetString("BackupSource_EmptyText");

    public static string BackupSource_EmptyTitle => GetString("BackupSource_EmptyTitle");

    public static string BackupSource_Files => GetString("BackupSource_Files");

    public static string BackupSource_SelectedCount => GetString("BackupSource_SelectedCount");

    public static string DriveSelection_DriveLabel => GetString("DriveSelection_DriveLabel");

    public static string FileRestoreSelection_FlatViewFileCount => GetString("FileRestoreSelection_FlatViewFileCount");

    public static string FileRestoreSelection_ItemsSelected => GetString("FileRestoreSelection_ItemsSelected");

    public static string FileRestoreSelection_NoSelection => GetString("FileRestoreSelection_NoSelection");

    public static string RestoreTimeline_AsOf => GetString("RestoreTimeline_AsOf");

    public static string RestoreTimeline_AsOf_Oldest => GetString("RestoreTimeline_AsOf_Oldest");

    public static string RestoreTimeline_Earlier => GetString("RestoreTimeline_Earlier");

    public static string RestoreTimeline_LastWeek => GetString("RestoreTimeline_LastWeek");

    public static string RestoreTimeline_Oldest => GetString("RestoreTimeline_Oldest");

    public static string RestoreTimeline_Title => GetString("RestoreTimeline_Title");

    public static string RestoreTimeline_Today => GetString("RestoreTimeline_Today");

    public static string RestoreTimeline_Yesterday => GetString("RestoreTimeline_Yesterday");

    public static string SelectTargetFileControl_Compact_DoesNotFit => GetString("SelectTargetFileControl_Compact_DoesNotFit");

    public static string SelectTargetFileControl_Compact_Fits => GetString("SelectTargetFileControl_Compact_Fits");

    public static string SelectTargetFileControl_Compact_FitsWithNote => GetString("SelectTargetFileControl_Compact_FitsWithNote");

    public static string SelectTargetFileControl_Compact_InvalidPath => GetString("SelectTargetFileControl_Compact_InvalidPath");

    public static string SelectTargetFileControl_Compact_SameDisk => GetString("SelectTargetFileControl_Compact_SameDisk");

    public static string SelectTargetFileControl_Compact_WillBeCreated => GetString("SelectTargetFileControl_Compact_WillBeCreated");

    public static string SelectTargetFileControl_FolderWillBeCreated => GetString("SelectTargetFileControl_FolderWillBeCreated");

    public static string SelectTargetFileControl_PathWillBeCreated => GetString("SelectTargetFileControl_PathWillBeCreated");

    public static string SummaryBackupControl_Destination_AddDestination => GetString("SummaryBackupControl_Destination_AddDestination");

    public static string SummaryBackupControl_Destination_AddNetworkDestination => GetString("SummaryBackupControl_Destination_AddNetworkDestination");

    public static string SummaryBackupControl_Destination_ChooseAnotherFolder => GetString("SummaryBackupControl_Destination_ChooseAnotherFolder");

    public static string SummaryBackupControl_Destination_FileNameLabel => GetString("SummaryBackupControl_Destination_FileNameLabel");

    public static string SummaryBackupControl_Destination_FolderNameLabel => GetString("SummaryBackupControl_Destination_FolderNameLabel");

    public static string SummaryBackupControl_Destination_ManageFolderTemplates => GetString("SummaryBackupControl_Destination_ManageFolderTemplates");

    public static string SummaryBackupControl_Destination_ManageTemplates => GetString("SummaryBackupControl_Destination_ManageTemplates");

    public static string SummaryBackupControl_Destination_Tag_Network => GetString("SummaryBackupControl_Destination_Tag_Network");

    public static string SummaryBackupControl_Destination_Tag_Recommended => GetString("SummaryBackupControl_Destination_Tag_Recommended");

    public static string SummaryBackupControl_Destination_Tag_SameDiskSource => GetString("SummaryBackupControl_Destination_Tag_SameDiskSource");

    public static string SummaryBackupControl_Destination_Tag_SameDiskWindows => GetString("SummaryBackupControl_Destination_Tag_SameDiskWindows");

    public static string SummaryBackupControl_Storage_DoesNotFit_Detail => GetString("SummaryBackupControl_Storage_DoesNotFit_Detail");

    public static string SummaryBackupControl_Storage_DoesNotFit_Title => GetString("SummaryBackupControl_Storage_DoesNotFit_Title");

    public static string SummaryBackupControl_Storage_MissingSpace => GetString("SummaryBackupControl_Storage_MissingSpace");

    public static string SummaryBackupControl_Storage_Reason_DoesNotFit_Detail => GetString("SummaryBackupControl_Storage_Reason_DoesNotFit_Detail");

    public static string SummaryBackupControl_Storage_Reason_DoesNotFit_Lead => GetString("SummaryBackupControl_Storage_Reason_DoesNotFit_Lead");

    public static string SummaryBackupControl_Storage_SameDisk_Detail => GetString("SummaryBackupControl_Storage_SameDisk_Detail");

    public static string SummaryBackupControl_Storage_SameDisk_Title => GetString("SummaryBackupControl_Storage_SameDisk_Title");

    public static string SummaryBackupControl_Storage_Title => GetString("SummaryBackupControl_Storage_Title");

    public static string SummaryBackupControl_Storage_Verdict_Advice => GetString("SummaryBackupControl_Storage_Verdict_Advice");

    public static string SummaryBackupControl_Storage_Verdict_Title => GetString("SummaryBackupControl_Storage_Verdict_Title");

    public static string SummaryRestoreControl_Storage_DoesNotFit_Title => GetString("SummaryRestoreControl_Storage_DoesNotFit_Title");

    public static string SummaryRestoreControl_Storage_TheseFiles => GetString("SummaryRestoreControl_Storage_TheseFiles");
}
