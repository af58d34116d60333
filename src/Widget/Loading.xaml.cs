using System.Windows;
using System.Windows.Controls;

namespace ScreenCast.Widget
{
    /// <summary>
    /// Loading.xaml 的交互逻辑
    /// </summary>
    public partial class Loading : Window
    {
        public Loading()
        {
            // Manual placement lets the caller set Left and Top.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            InitializeComponent();
            this.Init();
        }

        private void Init()
        {
            // Keeps this helper window off the taskbar.
            this.ShowInTaskbar = false;
        }
    }
}
