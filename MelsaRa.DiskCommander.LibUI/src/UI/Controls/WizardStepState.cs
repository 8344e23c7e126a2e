/*
 * States of one wizard step, from not yet reached to completed.
 */
namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

public enum WizardStepState
{
    Pending = 0,

    Current = 1,

    Done = 2,
}
