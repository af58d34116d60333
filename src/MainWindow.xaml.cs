using AutoUpdaterDotNET;
using QRCoder;
using ScreenCast.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ScreenCast
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private CastServer _castServer;
        private ClassTestServer _testServer;

        public MainWindow()
        {
            // The random query makes each request URL differ, so caches along the way do not
            // return an earlier version.xml.
            string url = "https://oss1.castshare.example/web/update/castshare/version.xml?" + new Random().Next();
            AutoUpdater.ShowSkipButton = false;
            AutoUpdater.UpdateFormSize = new System.Drawing.Size(420, 360);
            AutoUpdater.Start(url);
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;                        
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_castServer != null)
            {
                _castServer.Stop();
            }
            // Exiting the process also ends any threads the servers left running.
            System.Environment.Exit(0);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                List<String> ips = DeviceUtil.GetIPAddresses();
                // With no address there is nothing to put in the QR code, so no server is started
                // and _castServer stays null.
                if (ips.Count == 0)
                {
                    System.Windows.MessageBox.Show("获取ip失败，请检查网络连接是否正常");
                    return;
                }

                // Sleep is blocked only once an address was found.
                DeviceUtil.PreventSleep(true);

                QRCodeGenerator qrGenerator = new QRCodeGenerator();

                string ipStr = "";
                foreach (String ip in ips)
                {
                    if (ipStr.Length != 0) ipStr += ",";
                    ipStr += ip;
                }

                int[] ports = DeviceUtil.FreeTcpPort(2);
                if(ports == null){
                    // Fallback pair when no free ports are found; the first is the message port,
                    // the second the test port.
                    ports = new int[]{3396, 3397};
                }

                String param = "&mport=" + ports[0] + "&tport=" + ports[1];

                String url = "http://www.castshare.example/service/product/shareScanPage?ip=" + ipStr + param + "&version=" + 6;
                // Level Q lets the code still be read with about a quarter of it damaged.
                QRCode qrCode = new QRCode(qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q));

                // 4 pixels per QR module.
                Bitmap qrCodeAsBitmap = qrCode.GetGraphic(4);
                QRCodeImage.Source = ImageUtil.BitmapToBitmapImage(qrCodeAsBitmap);
                WifiImage.Visibility = Visibility.Visible;

                _castServer = new CastServer();
                _castServer.MessagePort = ports[0];
                _castServer.MainWindow = this;
                _castServer.Start();

                _testServer = new ClassTestServer();
                _testServer.TestPort = ports[1];
                _testServer.Start();

                string wifiName = DeviceUtil.GetWifiName();
                if (wifiName != null)
                {
                    WifiText.Text = wifiName;
                }
            }
            catch (Exception ex)
            {
                // Servers started before the failure keep running.
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void HelpButton_Click(object sender, MouseEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.castshare.example/shared/helplist/helpconter/503?type=118");//通过启动进程 
        }

        private void MinButton_Click(object sender, MouseEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, MouseEventArgs e)
        {
            if (_castServer != null)
            {
                _castServer.Stop();
            }
            this.Close();

            DeviceUtil.RestoreSleep();

            System.Environment.Exit(0);
        }

        private void DownloadButton_Click(object sender, MouseEventArgs e)
        {
            Download_Popup.IsOpen = true;
        }

        /// <summary>
        /// Only call after Window_Loaded has created _castServer, since its AirplayName is read
        /// without a null check.
        /// </summary>
        public void ShowGuide(bool show)
        {
            if (show)
            {
                // The guide view shows the AirPlay name in both text blocks and hides the QR code
                // and Wi-Fi name; false restores them.
                Bkg_Image.Source = new BitmapImage(new Uri("/Images/MainWindow/bg_guide.png", UriKind.Relative));
                AirplayText1.Visibility = Visibility.Visible;
                AirplayText1.Text = _castServer.AirplayName;
                AirplayText2.Visibility = Visibility.Visible;
                AirplayText2.Text = _castServer.AirplayName;
                QRCodeImage.Visibility = Visibility.Hidden;
                WifiImage.Visibility = Visibility.Hidden;
                WifiText.Visibility = Visibility.Hidden;
            }
            else
            {
                Bkg_Image.Source = new BitmapImage(new Uri("/Images/MainWindow/bg.png", UriKind.Relative));
                AirplayText1.Visibility = Visibility.Hidden;
                AirplayText2.Visibility = Visibility.Hidden;
                QRCodeImage.Visibility = Visibility.Visible;
                WifiImage.Visibility = Visibility.Visible;
                WifiText.Visibility = Visibility.Visible;
            }
        }
    }
}
