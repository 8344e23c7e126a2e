using System.ComponentModel;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Base of the engine's live objects (drives, GPU adapters): raises
/// <see cref="INotifyPropertyChanged.PropertyChanged"/> for a named property.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raises <see cref="PropertyChanged"/> on the calling thread.</summary>
    protected void RaisePropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
