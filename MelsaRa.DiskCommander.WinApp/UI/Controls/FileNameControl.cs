/*
 * A WPF control that shows a file name and can switch to in-place renaming. Setting IsEditing runs
 * UpdateEditBox through the property's change callback, which adds a TextBox to the template's
 * PART_EditHost panel or removes it again. StartEditing saves the current FileName before editing
 * begins. Enter or losing focus commits the edit and raises RenameRequested only for a changed,
 * non-empty name. Escape cancels and raises RenameCancelled. The template is loaded once and
 * shared by every instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    public class FileNameControl : System.Windows.Controls.Control
    {
        /// <summary>
        /// No change callback is registered, so a new FileName set during editing does not reach
        /// the open box, which was seeded from OriginalFileName.
        /// </summary>
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register(nameof(FileName), typeof(string), typeof(FileNameControl));

        /// <summary>
        /// WPF calls the change callback only when the effective value actually changes, so setting
        /// true twice creates only one edit box.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register(
                nameof(IsEditing),
                typeof(bool),
                typeof(FileNameControl),
                new PropertyMetadata(false, (target, _) => ((FileNameControl)target).UpdateEditBox()));

        /// <summary>
        /// Loaded on the first construction and then reused by all instances, so the resource
        /// dictionary is read only once.
        /// </summary>
        private static ControlTemplate _template;

        // Only non-null while editing.
        private TextBox EditTextBox;

        /// <summary>
        /// Set by StartEditing. It seeds the box text and becomes OldName in the event. If
        /// IsEditing is set to true directly, the box shows whatever was saved last, which is empty
        /// the first time.
        /// </summary>
        private string OriginalFileName = string.Empty;

        public event EventHandler<RenameRequestedEventArgs> RenameRequested;
        public event EventHandler RenameCancelled;

        private static ControlTemplate SharedTemplate => _template ??=
            (ControlTemplate)((ResourceDictionary)Application.LoadComponent(
                new Uri("/QuareTo;component/UI/Controls/FileNameControlTemplate.xaml", UriKind.Relative)))["FileNameControlTemplate"];

        /// <summary>
        /// The control itself never takes keyboard focus or a tab stop, so focus goes to the edit
        /// box while renaming.
        /// </summary>
        static FileNameControl()
        {
            FocusableProperty.OverrideMetadata(typeof(FileNameControl), new FrameworkPropertyMetadata(false));
            IsTabStopProperty.OverrideMetadata(typeof(FileNameControl), new FrameworkPropertyMetadata(false));
        }

        public string FileName
        {
            get => (string)GetValue(FileNameProperty);
            set => SetValue(FileNameProperty, value);
        }

        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        }

        public FileNameControl()
        {
            Template = SharedTemplate;
        }

        public void StartEditing()
        {
            // Without this guard, a second call during an edit would overwrite the saved name with
            // the current FileName.
            if (IsEditing)
                return;

            OriginalFileName = FileName;
            IsEditing = true;
        }

        public void CancelEditing()
        {
            if (!IsEditing)
                return;

            // IsEditing is cleared before listeners run, so the box is already detached and
            // removed when they handle the event.
            IsEditing = false;
            RenameCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void CommitEditing()
        {
            if (!IsEditing)
                return;

            // Only trailing spaces are cut, so "a.txt  " becomes "a.txt" and leading spaces stay.
            // A missing box yields an empty string, which raises no event.
            string newFileName = EditTextBox?.Text?.TrimEnd(' ') ?? string.Empty;

            // An unchanged or empty name ends editing quietly, without RenameRequested and without
            // RenameCancelled.
            if (newFileName != OriginalFileName && !string.IsNullOrEmpty(newFileName))
            {
                RenameRequested?.Invoke(
                    this, new RenameRequestedEventArgs(OriginalFileName, newFileName));
            }

            // Editing ends after the event, so RenameRequested handlers still see IsEditing as
            // true and the box still in place.
            IsEditing = false;
        }

        private void UpdateEditBox()
        {
            // Applies the template so that PART_EditHost exists even if IsEditing is set before
            // the control's first layout.
            ApplyTemplate();

            // Without the host panel no box is created, while IsEditing keeps the value it was
            // given.
            if (GetTemplateChild("PART_EditHost") is not Panel editHost)
                return;

            // The null check keeps a repeated true from adding a second box.
            if (IsEditing && EditTextBox == null)
            {
                TextBox editTextBox = new()
                {
                    Margin = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    BorderThickness = new Thickness(1),
                };

                // Resource references follow later changes to the style and the highlight brush,
                // unlike a one-time lookup.
                editTextBox.SetResourceReference(StyleProperty, "SettingsTextBox");
                editTextBox.SetResourceReference(BorderBrushProperty, SystemColors.HighlightBrushKey);
                editTextBox.Text = OriginalFileName;

                editTextBox.KeyDown += EditTextBox_KeyDown;
                editTextBox.LostFocus += EditTextBox_LostFocus;
                // Focus is given when the box becomes visible, because the box is not shown yet at
                // the moment it is added to the panel.
                editTextBox.IsVisibleChanged += EditTextBox_IsVisibleChanged;

                EditTextBox = editTextBox;
                editHost.Children.Add(editTextBox);
            }
            else if (!IsEditing && EditTextBox is { } editTextBox)
            {
                // Handlers are detached before removal, so focus loss caused by removing the box
                // cannot run CommitEditing again.
                editTextBox.KeyDown -= EditTextBox_KeyDown;
                editTextBox.LostFocus -= EditTextBox_LostFocus;
                editTextBox.IsVisibleChanged -= EditTextBox_IsVisibleChanged;

                EditTextBox = null;
                editHost.Children.Remove(editTextBox);
            }
        }

        private void EditTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitEditing();
                // Marking the key handled keeps Enter and Escape from also reaching handlers
                // further up the tree.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelEditing();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clicking elsewhere commits the edit; it does not cancel it.
        /// </summary>
        private void EditTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitEditing();
        }

        private void EditTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox editTextBox && editTextBox.IsVisible)
            {
                editTextBox.Focus();
                editTextBox.SelectAll();
            }
        }
    }

    /// <summary>
    /// Carries the name saved at StartEditing and the trimmed text that was entered.
    /// </summary>
    public class RenameRequestedEventArgs(string oldName, string newName) : EventArgs
    {
        public string OldName { get; } = oldName;
        public string NewName { get; } = newName;
    }
}
