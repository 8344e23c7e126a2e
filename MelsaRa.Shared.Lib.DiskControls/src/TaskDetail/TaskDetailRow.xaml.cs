using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.DiskControls.TaskDetail
{
	/// <summary>
	/// One description row in the task-detail body: a small tile holding a glyph (or an
	/// <see cref="IconTemplate"/>), a label, and the value at the right edge — optionally editable —
	/// with an optional trailing label/value chip, optional <see cref="ActionContent"/> and an
	/// optional divider above the row.
	/// </summary>
	public partial class TaskDetailRow : UserControl
	{
		/// <summary>
		/// Optional glyph code for the leading tile; empty by default.
		/// </summary>
		public static readonly DependencyProperty GlyphProperty =
			DependencyProperty.Register(
				nameof(Glyph), typeof(string), typeof(TaskDetailRow),
				new PropertyMetadata(""));

		/// <summary>
		/// Optional DataTemplate for the leading tile. Null by default.
		/// </summary>
		public static readonly DependencyProperty IconTemplateProperty =
			DependencyProperty.Register(
				nameof(IconTemplate), typeof(DataTemplate), typeof(TaskDetailRow),
				new PropertyMetadata(null));

		/// <summary>The row's label line on the left.</summary>
		public static readonly DependencyProperty LabelProperty =
			DependencyProperty.Register(
				nameof(Label), typeof(string), typeof(TaskDetailRow),
				new PropertyMetadata(string.Empty, OnLabelChanged));

		/// <summary>
		/// Read-only mirror flipping true when <see cref="Label"/> has real content.
		/// </summary>
		public static readonly DependencyProperty HasLabelProperty =
			DependencyProperty.Register(
				nameof(HasLabel), typeof(bool), typeof(TaskDetailRow),
				new PropertyMetadata(false));

		/// <summary>
		/// The value string at the right edge; binds two-way by default. While
		/// <see cref="IsValueEditable"/> is true, a committed edit is written back here and
		/// <see cref="ValueCommitted"/> fires.
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(
				nameof(Value), typeof(string), typeof(TaskDetailRow),
				new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		/// <summary>
		/// Optional hover tooltip for the value line.
		/// </summary>
		public static readonly DependencyProperty ValueToolTipProperty =
			DependencyProperty.Register(
				nameof(ValueToolTip), typeof(string), typeof(TaskDetailRow),
				new PropertyMetadata(null));

		/// <summary>
		/// Switches the value display between its read-only <c>TextBlock</c> and an editable <c>TextBox</c>.
		/// <para>On commit (<c>LostFocus</c> or <c>Enter</c>), if the text changed it is written to
		/// <see cref="Value"/> and <see cref="ValueCommitted"/> fires; <c>Escape</c> restores the
		/// previous text.</para>
		/// </summary>
		public static readonly DependencyProperty IsValueEditableProperty =
			DependencyProperty.Register(
				nameof(IsValueEditable), typeof(bool), typeof(TaskDetailRow),
				new PropertyMetadata(false, OnIsValueEditableChanged));

		/// <summary>
		/// Optional small right-edge chip driven by <see cref="TrailingLabel"/> + <see cref="TrailingValue"/>
		/// — <see cref="HasTrailingValue"/> is false when the value is blank.
		/// </summary>
		public static readonly DependencyProperty TrailingLabelProperty =
			DependencyProperty.Register(
				nameof(TrailingLabel), typeof(string), typeof(TaskDetailRow),
				new PropertyMetadata(string.Empty));

		public static readonly DependencyProperty TrailingValueProperty =
			DependencyProperty.Register(
				nameof(TrailingValue), typeof(string), typeof(TaskDetailRow),
				new PropertyMetadata(string.Empty, OnTrailingValueChanged));

		/// <summary>
		/// Read-only companion to <see cref="TrailingValue"/>.
		/// </summary>
		public static readonly DependencyProperty HasTrailingValueProperty =
			DependencyProperty.Register(
				nameof(HasTrailingValue), typeof(bool), typeof(TaskDetailRow),
				new PropertyMetadata(false));

		/// <summary>
		/// Optional content rendered at the right edge of the row.
		/// </summary>
		public static readonly DependencyProperty ActionContentProperty =
			DependencyProperty.Register(
				nameof(ActionContent), typeof(object), typeof(TaskDetailRow),
				new PropertyMetadata(null));

		/// <summary>
		/// Whether the hairline divider above this row renders. Setting it to false also clears the
		/// top component of <see cref="RowMargin"/>.
		/// </summary>
		public static readonly DependencyProperty ShowDividerProperty =
			DependencyProperty.Register(
				nameof(ShowDivider), typeof(bool), typeof(TaskDetailRow),
				new PropertyMetadata(true, OnShowDividerChanged));

		/// <summary>
		/// Margin of the whole row container — 12px top by default.
		/// </summary>
		public static readonly DependencyProperty RowMarginProperty =
			DependencyProperty.Register(
				nameof(RowMargin), typeof(Thickness), typeof(TaskDetailRow),
				new PropertyMetadata(new Thickness(0, 12, 0, 0)));

		public event EventHandler? ValueCommitted;

		private string _valueBeforeEdit = string.Empty;

		public TaskDetailRow()
		{
			InitializeComponent();
		}

		public string Glyph
		{
			get => (string)GetValue(GlyphProperty);
			set => SetValue(GlyphProperty, value);
		}

		public DataTemplate? IconTemplate
		{
			get => (DataTemplate?)GetValue(IconTemplateProperty);
			set => SetValue(IconTemplateProperty, value);
		}

		public string Label
		{
			get => (string)GetValue(LabelProperty);
			set => SetValue(LabelProperty, value);
		}

		public bool HasLabel
		{
			get => (bool)GetValue(HasLabelProperty);
			private set => SetValue(HasLabelProperty, value);
		}

		private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is TaskDetailRow row)
			{
				// Uses the incoming value; a null or non-string value reads as no label.
				row.HasLabel = !string.IsNullOrWhiteSpace(e.NewValue as string);
			}
		}

		public string Value
		{
			get => (string)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public string? ValueToolTip
		{
			get => (string?)GetValue(ValueToolTipProperty);
			set => SetValue(ValueToolTipProperty, value);
		}

		public bool IsValueEditable
		{
			get => (bool)GetValue(IsValueEditableProperty);
			set => SetValue(IsValueEditableProperty, value);
		}

		private static void OnIsValueEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TaskDetailRow row)
				return;
			// Only visibility is switched; the edit box keeps whatever text it last held.
			bool editable = (bool)e.NewValue;
			row.ValueEdit.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
			row.ValueText.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;
		}

		public string TrailingLabel
		{
			get => (string)GetValue(TrailingLabelProperty);
			set => SetValue(TrailingLabelProperty, value);
		}

		public string TrailingValue
		{
			get => (string)GetValue(TrailingValueProperty);
			set => SetValue(TrailingValueProperty, value);
		}

		public bool HasTrailingValue
		{
			get => (bool)GetValue(HasTrailingValueProperty);
			private set => SetValue(HasTrailingValueProperty, value);
		}

		/// <summary>
		/// HasTrailingValue follows the value alone; a label with a blank value does not show the
		/// chip.
		/// </summary>
		private static void OnTrailingValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is TaskDetailRow row)
			{
				row.HasTrailingValue = !string.IsNullOrWhiteSpace(row.TrailingValue);
			}
		}

		public object? ActionContent
		{
			get => GetValue(ActionContentProperty);
			set => SetValue(ActionContentProperty, value);
		}

		public bool ShowDivider
		{
			get => (bool)GetValue(ShowDividerProperty);
			set => SetValue(ShowDividerProperty, value);
		}

		private static void OnShowDividerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TaskDetailRow row)
				return;
			// Clears only a positive top margin, and never puts it back when the divider is turned
			// on again.
			if (!(bool)e.NewValue && row.RowMargin.Top > 0)
			{
				// A row with no divider has nothing above to space against — drop the top gap too.
				row.RowMargin = new Thickness(row.RowMargin.Left, 0, row.RowMargin.Right, row.RowMargin.Bottom);
			}
		}

		public Thickness RowMargin
		{
			get => (Thickness)GetValue(RowMarginProperty);
			set => SetValue(RowMarginProperty, value);
		}

		private void ValueEdit_LostFocus(object sender, RoutedEventArgs e)
		{
			CommitEdit();
		}

		private void ValueEdit_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Marked handled so the Enter key does not also reach parent controls.
				e.Handled = true;
				// Commits before focus moves, so the LostFocus that follows sees unchanged text
				// and does not fire twice.
				CommitEdit();
				ReleaseEditFocus();
			}
			else if (e.Key == Key.Escape)
			{
				e.Handled = true;
				// Resets the text before releasing focus, so the LostFocus commit finds no change
				// and fires nothing.
				ValueEdit.Text = _valueBeforeEdit;
				ReleaseEditFocus();
			}
		}

		/// <summary>
		/// Ends editing by moving focus onto the row itself and then clearing keyboard focus.
		/// </summary>
		private void ReleaseEditFocus()
		{
			// The row must be focusable to take focus away from the edit box.
			Focusable = true;
			Focus();
			// Leaves no element with keyboard focus, so the row does not stay focused after an
			// edit ends.
			Keyboard.ClearFocus();
		}

		/// <summary>
		/// GotFocus bubbles up from the edit box, so the baseline is taken whenever focus enters
		/// the row.
		/// </summary>
		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			// A null Value is stored as empty, so comparing it with empty edit text finds no
			// change.
			_valueBeforeEdit = Value ?? string.Empty;
		}

		private void CommitEdit()
		{
			var editedText = ValueEdit.Text ?? string.Empty;
			// An ordinal comparison, so any change in case or character counts as an edit.
			if (string.Equals(editedText, _valueBeforeEdit, StringComparison.Ordinal))
				return;

			Value = editedText;
			// Moves the baseline forward so a later LostFocus without further typing does not
			// commit again.
			_valueBeforeEdit = editedText;
			ValueCommitted?.Invoke(this, EventArgs.Empty);
		}
	}
}
