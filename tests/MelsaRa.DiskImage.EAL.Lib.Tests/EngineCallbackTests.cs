using System.Runtime.InteropServices;
using MelsaRa.DiskImage.EAL.Lib;
using Result = MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum;

namespace MelsaRa.DiskImage.EAL.Lib.Tests;

/// <summary>
/// The managed side of the engine's question prompts and of its silent errors; the engine itself
/// is Windows code and does not run here.
/// </summary>
public sealed class EngineCallbackTests : IDisposable
{
    public void Dispose() => DiskImageEAL.ResetAllCallbacks();

    [Fact]
    public void QuestionsReachTheHostHandlerOfTheirModuleAndItsAnswerGoesBack()
    {
        DiskImageEAL.OnImageFileExist = (string shown, ref string fill) => Result.Cancel;
        DiskImageEAL.OnBackupPasswordRequired = (string shown, ref string fill) => { fill = "secret:" + shown; return Result.Success; };

        string reply = string.Empty;
        Assert.Equal(0, DiskImageEAL.ToEngineAnswer(DiskImageEAL.ProcessCallback(7251, "image.omg", ref reply)));

        Assert.Equal(1, DiskImageEAL.ToEngineAnswer(DiskImageEAL.ProcessCallback(25255, "backup.obk", ref reply)));
        Assert.Equal("secret:backup.obk", reply);

        // A prompt of a module without a handler group is answered with yes.
        Assert.Equal(1, DiskImageEAL.ToEngineAnswer(DiskImageEAL.ProcessCallback(3001, "", ref reply)));
    }

    [Theory]
    [InlineData(SilentEngineErrorPolicy.Ignore, 0, false)]
    [InlineData(SilentEngineErrorPolicy.Report, 0, true)]
    [InlineData(SilentEngineErrorPolicy.Fail, NativeMethods.STATUS_UNSUCCESSFUL, true)]
    public void ErrorRecordedBehindASuccessIsHandledByThePolicy(SilentEngineErrorPolicy policy, int expected, bool raised)
    {
        SilentEngineError? seen = null;
        int result = DiskImageEAL.EvaluateSilentEngineError("CreateImage", 0, policy, () => true,
            op => new SilentEngineError(op, "volume locked", DiskImageEAL.EngineErrors.ENGINE_ERROR_VOLUME_LOCK, DiskImageEAL.NtStatusErrors.ERROR_ACCESS_DENIED),
            error => seen = error);

        Assert.Equal(expected, result);
        Assert.Equal(raised, seen != null);

        // A failed call keeps its own result and reads no error information.
        Assert.Equal(5, DiskImageEAL.EvaluateSilentEngineError("CreateImage", 5, policy, () => throw new InvalidOperationException(), _ => null!, _ => { }));
    }

    [Fact]
    public void DriveIdentifyBlockIsReadAtItsByteOffsets()
    {
        // The current capacity sits at byte 114 (words 57-58), the total sectors at byte 120.
        var block = new byte[512];
        BitConverter.GetBytes(1_000_000u).CopyTo(block, 114);
        BitConverter.GetBytes(2_000_000u).CopyTo(block, 120);
        var pinned = GCHandle.Alloc(block, GCHandleType.Pinned);
        try
        {
            var identify = Marshal.PtrToStructure<DiskImageEAL.SMARTIDENTIFY>(pinned.AddrOfPinnedObject());
            Assert.Equal(1_000_000u, identify.CurrentSectorCapacity);
            Assert.Equal(2_000_000u, identify.TotalAddressableSectors);
        }
        finally
        {
            pinned.Free();
        }
    }
}
