using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.UI.MVVM;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products.Controls.ToolCards;

/// <summary>One tool's card: its name, and start, install or "not available" as the tool manager says.</summary>
public sealed class ToolCard : ObservableObject
{
    private readonly ToolManager _manager;

    internal ToolCard(ToolManager manager, ProductCatalogEntry entry)
    {
        _manager = manager;
        Entry = entry;
    }

    public ProductCatalogEntry Entry { get; }

    public string Title => Entry.ProductName;

    public bool IsInstalled => _manager.IsInstalled(Entry.Id);

    /// <summary>Whether the card's button does anything: the tool is installed or can be acquired.</summary>
    public bool IsAvailable => IsInstalled || _manager.CanAcquire(Entry.Id);

    public string ActionText => IsInstalled ? R.ToolCards_Start : IsAvailable ? R.ToolCards_Install : R.ToolCards_NotAvailable;

    /// <summary>Starts the tool (installing it first when needed), then shows its state again.</summary>
    public async void Start()
    {
        try
        {
            await _manager.StartAsync(Entry.Id);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Starting the tool {0} failed unexpectedly", Entry.Id);
        }
        Refresh();
    }

    public void Refresh()
    {
        RaisePropertyChanged(nameof(IsInstalled));
        RaisePropertyChanged(nameof(IsAvailable));
        RaisePropertyChanged(nameof(ActionText));
    }
}

/// <summary>The cards of the tools a host offers, bound to its tool manager.</summary>
public sealed class ToolCardSet : ObservableCollection<ToolCard>
{
    private ToolCardSet(IEnumerable<ToolCard> cards) : base(cards)
    {
    }

    /// <summary>One card per tool, in the order given; a card follows the manager's installs.</summary>
    public static ToolCardSet Create(ToolManager manager, IEnumerable<ProductCatalogEntry> tools)
    {
        ArgumentNullException.ThrowIfNull(manager);
        var set = new ToolCardSet(tools.Select(t => new ToolCard(manager, t)));
        manager.ToolChanged += (_, id) =>
        {
            foreach (ToolCard card in set.Where(c => string.Equals(c.Entry.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                card.Refresh();
            }
        };
        return set;
    }

    /// <summary>Reads every card's state again.</summary>
    public void RefreshAll()
    {
        foreach (ToolCard card in this)
        {
            card.Refresh();
        }
    }
}

/// <summary>Shows <see cref="ToolCard"/>s (set <see cref="ItemsControl.ItemsSource"/> to a <see cref="ToolCardSet"/>).</summary>
public class ToolCardsControl : ItemsControl
{
    public ToolCardsControl()
    {
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
    }

    protected override DependencyObject GetContainerForItemOverride() => new ContentPresenter();

    protected override bool IsItemItsOwnContainerOverride(object item) => false;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is not ContentPresenter presenter || item is not ToolCard card)
        {
            return;
        }

        var title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(ToolCard.Title)) { Source = card, Mode = BindingMode.OneWay });

        var action = new Button { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
        action.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ToolCard.ActionText)) { Source = card, Mode = BindingMode.OneWay });
        action.SetBinding(IsEnabledProperty, new Binding(nameof(ToolCard.IsAvailable)) { Source = card, Mode = BindingMode.OneWay });
        action.Click += (_, _) => card.Start();

        var panel = new StackPanel { Width = 200 };
        panel.Children.Add(title);
        panel.Children.Add(action);
        presenter.Content = new Border
        {
            Child = panel,
            BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 12, 12)
        };
    }
}
