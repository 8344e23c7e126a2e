using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace MelsaRa.Shared.Lib.UI.MVVM;

/// <summary>
/// Base class of the view models: raises <see cref="PropertyChanged"/> by name, by caller name or
/// by a property expression.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True while anything listens to <see cref="PropertyChanged"/>, so that expensive change
    /// notifications can be skipped when nobody is bound.
    /// </summary>
    protected bool HasPropertyChangedSubscribers => PropertyChanged != null;

    /// <summary>Raises the event; derived classes may override it, e.g. to marshal to the UI thread.</summary>
    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for the named property (the calling member when no name
    /// is given). An empty name tells the listeners that all properties changed.
    /// </summary>
    public void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Raises <see cref="PropertyChanged"/> for the property the expression names: <c>() => Name</c>.</summary>
    public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
    {
        RaisePropertyChanged(GetPropertyName(propertyExpression));
    }

    /// <summary>
    /// Stores the value and raises <see cref="PropertyChanged"/> when it differs from the field's;
    /// returns whether it changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    internal static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
    {
        ArgumentNullException.ThrowIfNull(propertyExpression);

        Expression body = propertyExpression.Body;
        // A value-type property is boxed when the expression is typed as object.
        if (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
        {
            body = unary.Operand;
        }

        return body is MemberExpression member
            ? member.Member.Name
            : throw new ArgumentException("The expression must name a property: () => Property.", nameof(propertyExpression));
    }
}
