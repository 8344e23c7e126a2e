/*
 * A lookless control with five dependency properties (share, text, alignment, description and the
 * fill-grade color switch) whose visuals come from a template. The template is read once from a
 * compiled XAML resource dictionary, cached in a static field, and assigned to every instance. The
 * static constructor makes all instances non-focusable and drops them from tab order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Shows a percentaged size next to a proportional bar.
    /// </summary>
    public class SizeShareControl : Control
    {
        public static readonly DependencyProperty ShareProperty = DependencyProperty.Register(
            "Share", typeof(double), typeof(SizeShareControl), new PropertyMetadata(0.0));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(SizeShareControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register(
            "TextAlignment", typeof(TextAlignment), typeof(SizeShareControl), new PropertyMetadata(TextAlignment.Left));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(SizeShareControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty UseFillGradeColorsProperty = DependencyProperty.Register(
            "UseFillGradeColors", typeof(bool), typeof(SizeShareControl), new PropertyMetadata(true));

        /// <summary>
        /// Null until the first instance is constructed; after that, every instance gets this same
        /// template object.
        /// </summary>
        private static ControlTemplate _template;

        private static ControlTemplate SharedTemplate
            => _template ??= (ControlTemplate) ((ResourceDictionary) Application.LoadComponent(
                new Uri("/QuareTo;component/UI/Controls/SizeShareControlTemplate.xaml", UriKind.Relative)))["SizeShareControlTemplate"];

        static SizeShareControl()
        {
            // Overriding the defaults means a list of these controls never takes keyboard focus or
            // a tab stop unless an instance sets the properties itself.
            FocusableProperty.OverrideMetadata(typeof(SizeShareControl), new FrameworkPropertyMetadata(false));
            IsTabStopProperty.OverrideMetadata(typeof(SizeShareControl), new FrameworkPropertyMetadata(false));
        }

        public SizeShareControl()
        {
            // Assigned as a local value, which takes precedence over a Template setter in any
            // style applied to the control.
            Template = SharedTemplate;
        }

        public double Share
        {
            get { return (double)GetValue(ShareProperty); }
            set { SetValue(ShareProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool UseFillGradeColors
        {
            get { return (bool)GetValue(UseFillGradeColorsProperty); }
            set { SetValue(UseFillGradeColorsProperty, value); }
        }
    }
}
