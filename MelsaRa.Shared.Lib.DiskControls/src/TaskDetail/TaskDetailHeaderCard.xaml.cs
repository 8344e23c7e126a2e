using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.TaskDetail
{
	/// <summary>
	/// The identity card at the top of the task-detail body: a bordered card carrying the entity's
	/// glyph or picture tile, title + detail lines, an optional footer with a label, value and an
	/// optional tone-keyed state chip, an optional right-side metric block and an optional
	/// trailing content slot.
	///
	/// Stateless + DP-only. The Has* properties mirror whether their texts have content, so the
	/// layout can drive visibility off them.
	/// </summary>
	public partial class TaskDetailHeaderCard : UserControl
	{
		/// <summary>Compact mode: the card drops its Background/BorderThickness/Padding and the
		/// glyph tile shrinks.</summary>
		public static readonly DependencyProperty IsCompactProperty =
			DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false, OnIsCompactChanged));

		/// <summary>Glyph shown inside the card's tinted tile.</summary>
		public static readonly DependencyProperty GlyphProperty =
			DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata("\xE8F1"));

		/// <summary>Optional image shown in the tile instead of the <see cref="Glyph"/>; null by default.</summary>
		public static readonly DependencyProperty PictureProperty =
			DependencyProperty.Register(nameof(Picture), typeof(ImageSource), typeof(TaskDetailHeaderCard),
				new PropertyMetadata((ImageSource?)null, OnPictureChanged));

		/// <summary>Primary line — e.g. the profile or asset name.</summary>
		public static readonly DependencyProperty TitleProperty =
			DependencyProperty.Register(nameof(Title), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Secondary line.</summary>
		public static readonly DependencyProperty DetailProperty =
			DependencyProperty.Register(nameof(Detail), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Footer block heading.</summary>
		public static readonly DependencyProperty FootLabelProperty =
			DependencyProperty.Register(nameof(FootLabel), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Footer block value. Leave both footer texts empty to hide the footer.</summary>
		public static readonly DependencyProperty FootValueProperty =
			DependencyProperty.Register(nameof(FootValue), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Optional text for a tone-keyed state chip next to the footer value; hidden when empty.</summary>
		public static readonly DependencyProperty FootChipTextProperty =
			DependencyProperty.Register(nameof(FootChipText), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Tone for the footer chip; the neutral tone by default.</summary>
		public static readonly DependencyProperty FootChipToneProperty =
			DependencyProperty.Register(nameof(FootChipTone), typeof(PillTone), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(PillTone.Neutral));

		/// <summary>Read-only mirror of whether <see cref="FootChipText"/> has content.</summary>
		public static readonly DependencyProperty HasFootChipProperty =
			DependencyProperty.Register(nameof(HasFootChip), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false));

		/// <summary>Glyph of the optional right-side metric block.</summary>
		public static readonly DependencyProperty MetricGlyphProperty =
			DependencyProperty.Register(nameof(MetricGlyph), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata("\xE895"));

		/// <summary>Small label above the metric.</summary>
		public static readonly DependencyProperty MetricLabelProperty =
			DependencyProperty.Register(nameof(MetricLabel), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>The metric's value string.</summary>
		public static readonly DependencyProperty MetricValueProperty =
			DependencyProperty.Register(nameof(MetricValue), typeof(string), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(string.Empty, OnTextChanged));

		/// <summary>Optional foreground for the metric; null by default.</summary>
		public static readonly DependencyProperty MetricBrushProperty =
			DependencyProperty.Register(nameof(MetricBrush), typeof(Brush), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(null));

		/// <summary>Optional content for the header's trailing slot. Null by default.</summary>
		public static readonly DependencyProperty TrailingContentProperty =
			DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(TaskDetailHeaderCard), new PropertyMetadata(null));

		/// <summary>Read-only mirror of whether <see cref="Detail"/> has content.</summary>
		public static readonly DependencyProperty HasDetailProperty =
			DependencyProperty.Register(nameof(HasDetail), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false));

		/// <summary>Read-only mirror of whether the footer label or value has content.</summary>
		public static readonly DependencyProperty HasFootProperty =
			DependencyProperty.Register(nameof(HasFoot), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false));

		/// <summary>Read-only mirror of whether <see cref="MetricValue"/> has content.</summary>
		public static readonly DependencyProperty HasMetricProperty =
			DependencyProperty.Register(nameof(HasMetric), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false));

		/// <summary>Read-only mirror of whether <see cref="MetricLabel"/> has content.</summary>
		public static readonly DependencyProperty HasMetricLabelProperty =
			DependencyProperty.Register(nameof(HasMetricLabel), typeof(bool), typeof(TaskDetailHeaderCard),
				new PropertyMetadata(false));

		public TaskDetailHeaderCard()
		{
			InitializeComponent();
		}

		public bool IsCompact { get => (bool)GetValue(IsCompactProperty); set => SetValue(IsCompactProperty, value); }

		private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TaskDetailHeaderCard card)
				return;
			// Leaving compact clears the local values so the card's style values apply again,
			// rather than restoring remembered ones.
			if (!(bool)e.NewValue)
			{
				card.RootCard.ClearValue(Control.BackgroundProperty);
				card.RootCard.ClearValue(Border.BorderThicknessProperty);
				card.RootCard.ClearValue(Control.PaddingProperty);
			}
			else
			{
				// Compact mode sets local values, which outrank any style on the card until
				// cleared above.
				card.RootCard.Background = null;
				card.RootCard.BorderThickness = new Thickness(0);
				card.RootCard.Padding = new Thickness(0);
			}
			// Tile size and spacing depend on compact mode as well as on the picture, so both
			// change handlers reapply it.
			card.ApplyTile();
		}

		public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

		public ImageSource? Picture { get => (ImageSource?)GetValue(PictureProperty); set => SetValue(PictureProperty, value); }

		private static void OnPictureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is TaskDetailHeaderCard card)
			{
				card.ApplyTile();
			}
		}

		/// <summary>Swaps the tile's content between the <see cref="Glyph"/> text and the
		/// <see cref="Picture"/>: the picture case drops the tile's tint, the glyph case keeps the
		/// <c>AccentLightBackgroundBrush</c> tile. Compact mode shrinks the glyph tile, its gap
		/// and the glyph size.</summary>
		private void ApplyTile()
		{
			bool hasPicture = Picture is not null;
			GlyphText.Visibility = hasPicture ? Visibility.Collapsed : Visibility.Visible;
			PictureImage.Visibility = hasPicture ? Visibility.Visible : Visibility.Collapsed;
			if (hasPicture)
			{
				GlyphTile.Background = Brushes.Transparent;
			}
			else
			{
				// A resource reference, not a one-time lookup, so the tile follows theme changes
				// to this brush.
				GlyphTile.SetResourceReference(Border.BackgroundProperty, "AccentLightBackgroundBrush");
			}

			// A picture keeps the full 56px tile even in compact mode; only the glyph tile shrinks
			// to 40px.
			GlyphTile.Width = GlyphTile.Height = !hasPicture && IsCompact ? 40 : 56;
			// The right gap between tile and text is 14px when compact and 18px otherwise, with or
			// without a picture.
			GlyphTile.Margin = IsCompact ? new Thickness(0, 0, 14, 0) : new Thickness(0, 0, 18, 0);
			GlyphText.FontSize = IsCompact ? 19 : 26;
		}

		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

		public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }

		public string FootLabel { get => (string)GetValue(FootLabelProperty); set => SetValue(FootLabelProperty, value); }

		public string FootValue { get => (string)GetValue(FootValueProperty); set => SetValue(FootValueProperty, value); }

		public string FootChipText { get => (string)GetValue(FootChipTextProperty); set => SetValue(FootChipTextProperty, value); }

		public PillTone FootChipTone { get => (PillTone)GetValue(FootChipToneProperty); set => SetValue(FootChipToneProperty, value); }

		/// <summary>
		/// The setter is private, so only the text change handler updates this mirror.
		/// </summary>
		public bool HasFootChip { get => (bool)GetValue(HasFootChipProperty); private set => SetValue(HasFootChipProperty, value); }

		public string MetricGlyph { get => (string)GetValue(MetricGlyphProperty); set => SetValue(MetricGlyphProperty, value); }

		public string MetricLabel { get => (string)GetValue(MetricLabelProperty); set => SetValue(MetricLabelProperty, value); }

		public string MetricValue { get => (string)GetValue(MetricValueProperty); set => SetValue(MetricValueProperty, value); }

		public Brush? MetricBrush { get => (Brush?)GetValue(MetricBrushProperty); set => SetValue(MetricBrushProperty, value); }

		/// <summary>Optional content for the header's trailing slot. Null by default.</summary>
		public object? TrailingContent { get => GetValue(TrailingContentProperty); set => SetValue(TrailingContentProperty, value); }

		public bool HasDetail { get => (bool)GetValue(HasDetailProperty); private set => SetValue(HasDetailProperty, value); }

		public bool HasFoot { get => (bool)GetValue(HasFootProperty); private set => SetValue(HasFootProperty, value); }

		public bool HasMetric { get => (bool)GetValue(HasMetricProperty); private set => SetValue(HasMetricProperty, value); }

		public bool HasMetricLabel { get => (bool)GetValue(HasMetricLabelProperty); private set => SetValue(HasMetricLabelProperty, value); }

		/// <summary>
		/// Shared by every text property, so all Has* mirrors are recomputed together whichever
		/// text changed.
		/// </summary>
		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TaskDetailHeaderCard card)
				return;
			// Whitespace-only text counts as empty, so a blank string hides its block just like an
			// empty one.
			card.HasDetail = !string.IsNullOrWhiteSpace(card.Detail);
			// The footer shows when either its label or its value has content.
			card.HasFoot = !string.IsNullOrWhiteSpace(card.FootValue) || !string.IsNullOrWhiteSpace(card.FootLabel);
			// Only the value drives the metric block; a label alone does not show it.
			card.HasMetric = !string.IsNullOrWhiteSpace(card.MetricValue);
			card.HasMetricLabel = !string.IsNullOrWhiteSpace(card.MetricLabel);
			card.HasFootChip = !string.IsNullOrWhiteSpace(card.FootChipText);
		}

	}
}
