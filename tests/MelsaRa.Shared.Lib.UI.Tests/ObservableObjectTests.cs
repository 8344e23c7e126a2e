using System.ComponentModel;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.Shared.Lib.UI.Tests;

public class ObservableObjectTests
{
    private sealed class Sample : ObservableObject
    {
        private int _count;

        public int Count
        {
            get => _count;
            set => SetProperty(ref _count, value);
        }

        public bool Listened => HasPropertyChangedSubscribers;

        public void Touch() => RaisePropertyChanged(() => Count);
    }

    [Fact]
    public void PropertyChangeIsRaisedOnlyForARealChange()
    {
        var sample = new Sample();
        Assert.False(sample.Listened);
        var names = new List<string?>();
        sample.PropertyChanged += (_, e) => names.Add(e.PropertyName);
        Assert.True(sample.Listened);

        sample.Count = 1;
        // Setting the same value again raises nothing, so the setters add only one "Count".
        sample.Count = 1;
        // Raising by expression names "Count" even though the value did not change.
        sample.Touch();
        // An empty name is passed through unchanged. In INotifyPropertyChanged it means all
        // properties changed.
        sample.RaisePropertyChanged(string.Empty);

        Assert.Equal(["Count", "Count", ""], names);
    }
}
