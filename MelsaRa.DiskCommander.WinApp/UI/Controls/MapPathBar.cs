using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.WinApp.Main;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// The path above a tree map or sunburst: one button per folder from the volume (or group) down to
    /// the folder shown; a click opens that folder in the chart's pane.
    /// </summary>
    public sealed class MapPathBar : WrapPanel
    {
        /// <summary>The folder one level up from <paramref name="folder"/>, or null at the top of what a chart can show.</summary>
        public static FileObject? ParentOf(FileObject? folder, FrameworkElement chart)
        {
            if (folder == null || folder.IsVolume || folder.IsRootOrSubRoot)
                return null;
            FileObject? parent = folder.Parent;
            return parent == null || parent.IsRootOrSubRoot ? null : parent;
        }

        /// <summary>Opens <paramref name="folder"/> in the pane that holds <paramref name="chart"/>.</summary>
        public static void Open(FileObject folder, FrameworkElement chart)
            => ContentPane.Of(chart)?.ShowFolderInResult(folder);

        /// <summary>The folders from the top down to <paramref name="folder"/>.</summary>
        internal static List<FileObject> Chain(FileObject folder, FrameworkElement chart)
        {
            var chain = new List<FileObject>();
            for (FileObject? node = folder; node != null; node = ParentOf(node, chart))
                chain.Insert(0, node);
            return chain;
        }

        public void Show(FileObject? folder)
        {
            Children.Clear();
            if (folder == null)
                return;
            List<FileObject> chain = Chain(folder, this);
            for (int i = 0; i < chain.Count; i++)
            {
                FileObject node = chain[i];
                if (i > 0)
                    Children.Add(new TextBlock { Text = " › ", VerticalAlignment = VerticalAlignment.Center });
                var button = new Button
                {
                    Content = node.IsVolume ? node.FullName : node.Name,
                    Padding = new Thickness(4, 1, 4, 1),
                    BorderThickness = new Thickness(0),
                    IsEnabled = i < chain.Count - 1,
                };
                button.Click += (_, _) => Open(node, this);
                Children.Add(button);
            }
        }
    }
}
