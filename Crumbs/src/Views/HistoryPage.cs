using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Crumbs.Controls;
using Crumbs.Theme;

namespace Crumbs.Views
{
    public partial class HistoryPage : UserControl
    {
        /// <summary>
        /// Bindings read the AppModel inherited from Shell; this constructor never sets one.
        /// </summary>
        public HistoryPage()
        {
            InitializeComponent();
        }

    }
}
