using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.Verification;

namespace MelsaRa.SafeErase.WinApp.Tests;

public class LockAndSelectionTests
{
    [Fact]
    public void WithoutALicenceTheTrialLockHoldsForDrivesAndFreeSpace()
    {
        // Nothing in the program sets another edition, so the pages and tiles stay locked.
        Assert.Equal("Trial", SharedGlobals.BaseApplicationEdition);
        // The lock is the same for free space and for drives.
        Assert.Equal(FeatureLock.Trial, EraseLocks.GetEraseLock(freeSpace: true));
        Assert.Equal(FeatureLock.Trial, EraseLocks.GetEraseLock(freeSpace: false));
        // The start refuses them whichever page queued them; other tasks are not locked.
        Assert.Equal(FeatureLock.Trial, EraseLocks.GetLockOf([DeleteRecyclerTask.Instance, FreeSpaceWipingTask.Instance]));
        Assert.Equal(FeatureLock.Trial, EraseLocks.GetLockOf([DiskEraseTask.Instance]));
        Assert.Equal(FeatureLock.None, EraseLocks.GetLockOf([DeleteRecyclerTask.Instance]));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("", true)]
    [InlineData(" trial ", true)]
    [InlineData("Professional", false)]
    public void AnEditionNoLicenceCheckNamedCountsAsTrial(string? edition, bool trial) =>
        Assert.Equal(trial, EraseLocks.IsTrial(edition));

    [Fact]
    public void AWholeDiskCoversItsPartitionsAndOtherPartitionsStandAlone()
    {
        var disk1 = new DiskTarget { DiskId = 1, DiskName = "Disk one", Size = 2_000_000_000 };
        var onDisk1 = new PartitionTarget { DiskId = 1, DisplayName = "E: Data" };
        var disk2 = new DiskTarget { DiskId = 2, DiskName = "Disk two" };
        var onDisk2 = new PartitionTarget { DiskId = 2, DisplayName = "F: Photos" };
        var notTicked = new PartitionTarget { DiskId = 2, DisplayName = "G:" };

        // Only disk1 and onDisk2 come back. onDisk1 is covered by its ticked disk, and disk2 is
        // dropped because its tick is null. The unticked row and the row with no target are passed
        // over.
        List<EraseTarget> targets = DiskEraseSelection.GetTargets(
        [
            new DiskSelectionRow(disk1, true, true, false),
            new DiskSelectionRow(onDisk1, false, true, true),
            new DiskSelectionRow(disk2, true, null, false),
            new DiskSelectionRow(onDisk2, false, true, false),
            new DiskSelectionRow(notTicked, false, false, false),
            new DiskSelectionRow(null, false, true, false),
        ]);

        Assert.Equal([disk1, onDisk2], targets);
        // 2,000,000,000 bytes divided by 1024³ is 1.86, which shows as "1.9 GB". A partition shows
        // no size at all.
        Assert.Equal("Disk one (disk 1, 1.9 GB)", DiskEraseSelection.GetConfirmationName(disk1));
        Assert.Equal("F: Photos (disk 2)", DiskEraseSelection.GetConfirmationName(onDisk2));
    }

    [Fact]
    public void ADiskWithVolumesWithoutLetterIsWarnedAbout()
    {
        var disk = new DiskTarget { DiskId = 3, DiskName = "USB" };
        // Only the volume path without a drive letter counts, so one of the two paths gives "1
        // partition". Disk 4 has only lettered paths and gets no warning.
        disk.VolumePaths.AddRange([@"D:\", @"\\?\Volume{00000000-0000-0000-0000-000000000001}\"]);
        var lettered = new DiskTarget { DiskId = 4, DiskName = "Other" };
        lettered.VolumePaths.Add(@"H:\");

        string warning = Assert.Single(DiskEraseSelection.GetUnlistedPartitionWarnings([disk, lettered]));
        Assert.Contains("1 partition", warning);
    }

    [Fact]
    public void AVolumeHoldingWindowsIsWarnedAbout()
    {
        string root = Path.Combine(Path.GetTempPath(), "se-winapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A Windows\System32 folder under a root marks that root as holding Windows. The
            // partition with that root is warned about, and so is the disk whose VolumePaths
            // contain it. The data partition is not.
            Directory.CreateDirectory(Path.Combine(root, "os", "Windows", "System32"));
            Directory.CreateDirectory(Path.Combine(root, "data"));
            var system = new PartitionTarget { DisplayName = "C:", RootPath = Path.Combine(root, "os") };
            var data = new PartitionTarget { DisplayName = "D:", RootPath = Path.Combine(root, "data") };
            var disk = new DiskTarget { DiskName = "Disk", DiskId = 0 };
            disk.VolumePaths.Add(Path.Combine(root, "os"));

            List<string> warnings = OperatingSystemDetection.GetOperatingSystemWarnings([system, data, disk]);

            Assert.Equal(2, warnings.Count);
            Assert.StartsWith("C:", warnings[0]);
            Assert.StartsWith("Disk", warnings[1]);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
