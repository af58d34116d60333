using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Forms.Integration;
using System.Windows.Controls.Primitives;

namespace ScreenCast
{
    public partial class PlayerWindow : Window
    {
        public IPlayerWindowCallback Delegate { get; set; } 
        public IntPtr WindowHandle { get; set; }
        private System.Windows.Forms.Panel _titlePanel;

        public PlayerWindow()
        {
            InitializeComponent();
            // Covers the primary screen only, from its top-left corner.
            this.Left = 0;
            this.Top = 0;
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handle is only valid once the window is loaded, so it is read here rather than
            // in the constructor.
            this.WindowHandle = new WindowInteropHelper(this).Handle;

            WindowsFormsHost formHost = new WindowsFormsHost();

            _titlePanel = new System.Windows.Forms.Panel();
            _titlePanel.SizeChanged += new EventHandler(PanelSize_Changed);
            _titlePanel.BackColor = System.Drawing.Color.FromArgb(0x26, 0x28, 0x2A);

            formHost.Child = _titlePanel;
            Border.Child = formHost;

            // The callback runs after WindowHandle is set, so it may use the handle.
            if (Delegate != null) {
                Delegate.PlayerWindowLoaded();
            }
        }

        private void CloseButton_Click(Object sender, EventArgs e)
        {
            // Delegate must be set before the close button can be clicked.
            this.Delegate.PlayerWindowClose();
            this.Close();
        }

        private void PanelSize_Changed(Object sender, EventArgs e)
        {
            int widthPanel = _titlePanel.Width;
            int heightPanel = _titlePanel.Height;

            string dir = AppDomain.CurrentDomain.BaseDirectory;

            // The buttons placed for the previous size are removed, with their bitmaps.
            while (_titlePanel.Controls.Count > 0)
            {
                System.Windows.Forms.Control old = _titlePanel.Controls[0];
                _titlePanel.Controls.Remove(old);
                old.BackgroundImage.Dispose();
                old.Dispose();
            }

            System.Windows.Forms.Button btnClose = new System.Windows.Forms.Button();
            btnClose.BackgroundImage = new System.Drawing.Bitmap(dir + "Images\\MainWindow\\close.png");
            btnClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.BackColor = System.Drawing.Color.Transparent;
            btnClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            btnClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            // Example with a 1920x45 panel: close is 22x22 at (1888, 11), so its right edge sits
            // 10 px from the panel edge.
            btnClose.Location = new System.Drawing.Point(widthPanel - heightPanel / 2 - 10, heightPanel / 4);
            btnClose.Size = new System.Drawing.Size(heightPanel / 2, heightPanel / 2);
            btnClose.Click += new EventHandler(CloseButton_Click);
            this._titlePanel.Controls.Add(btnClose);

            System.Windows.Forms.Button btnMin = new System.Windows.Forms.Button();
            btnMin.BackgroundImage = new System.Drawing.Bitmap(dir + "Images\\MainWindow\\min.png");
            btnMin.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            btnMin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnMin.FlatAppearance.BorderSize = 0;
            btnMin.BackColor = System.Drawing.Color.Transparent;
            btnMin.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            btnMin.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            // Same panel: minimize is 22x22 at (1855, 11), leaving an 11 px gap before the close
            // button.
            btnMin.Location = new System.Drawing.Point(widthPanel - heightPanel - 20, heightPanel / 4);
            btnMin.Size = new System.Drawing.Size(heightPanel / 2, heightPanel / 2);
            btnMin.Click += new EventHandler(MinButton_Click);
            this._titlePanel.Controls.Add(btnMin);
        }

        private void MinButton_Click(Object sender, EventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            double y = e.GetPosition(Grid).Y;
            // 判断鼠标在上方
            if (y < 45)
            {
                this.Border.Visibility = Visibility.Visible;
            }
            else
            {
                this.Border.Visibility = Visibility.Hidden;
            }
        }
    }
}
