using MelsaRa.Shared.Lib.UI.Dialogs;
using Slot = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride.Button;

namespace MelsaRa.Shared.Lib.UI.Tests;

// MessageBoxResult lives in PresentationFramework, which does not load here; the mapping is tested
// on its numeric values (None 0, OK 1, Cancel 2, Yes 6, No 7).
public class MessageBoxExTests
{
    [Fact]
    public void ButtonsMapToOkYesNoCancelAndBack()
    {
        // Slots 1 to 4 map to OK, Yes, No and Cancel in that order. ButtonOfResult is the inverse,
        // and None has no slot.
        Assert.Equal([1, 6, 7, 2], new[] { Slot.Button1, Slot.Button2, Slot.Button3, Slot.Button4 }.Select(MessageBoxEx.ResultOfButton));
        Assert.Equal(Slot.Button1, MessageBoxEx.ButtonOfResult(1));
        Assert.Equal(Slot.Button2, MessageBoxEx.ButtonOfResult(6));
        Assert.Equal(Slot.Button3, MessageBoxEx.ButtonOfResult(7));
        Assert.Equal(Slot.Button4, MessageBoxEx.ButtonOfResult(2));
        Assert.Null(MessageBoxEx.ButtonOfResult(0));
    }

    [Fact]
    public void ClosingTheBoxAnswersWithTheCancelButton()
    {
        var buttons = new MessageBoxEx.MessageBoxButtonOverride { Button1 = "Retry", Button2 = "Skip", Button3 = "Cancel", CancelButton = Slot.Button3 };
        // Closing answers with the result of the cancel slot. Here that is Button3, so No (7), not
        // Cancel.
        Assert.Equal(7, MessageBoxEx.ClosedResult(buttons));

        buttons.CancelButton = null;
        Assert.Equal(0, MessageBoxEx.ClosedResult(buttons));
        // Without a cancel slot, closing gives None (0). A box whose only button is Button1
        // answers OK (1) instead.
        Assert.Equal(1, MessageBoxEx.ClosedResult(new MessageBoxEx.MessageBoxButtonOverride { Button1 = "OK" }));
    }

    [Fact]
    public void OnlyButtonsWithTextAreShown()
    {
        var buttons = new MessageBoxEx.MessageBoxButtonOverride { Button2 = "Save", Button4 = "Cancel" };
        Assert.Equal([Slot.Button2, Slot.Button4], buttons.VisibleButtons);
    }

    [Fact]
    public void DoNotAskAgainCountsOnlyWithAYesWhenSavingIsAllowed()
    {
        // When the last argument is true, a ticked box is kept only with Yes (6). When it is
        // false, any answer keeps a ticked box, and an unticked box is never kept.
        Assert.True(MessageBoxEx.KeepCheckBox(true, 6, true));
        Assert.False(MessageBoxEx.KeepCheckBox(true, 7, true));
        Assert.True(MessageBoxEx.KeepCheckBox(true, 7, false));
        Assert.False(MessageBoxEx.KeepCheckBox(false, 6, false));
    }
}
