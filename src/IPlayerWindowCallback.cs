using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms.Integration;
using System.Windows.Controls.Primitives;

namespace ScreenCast
{
    /// <summary>
    /// PlayerWindowLoaded fires after the window handle is set; PlayerWindowClose fires before the
    /// window closes.
    /// </summary>
    public interface IPlayerWindowCallback
    {
        void PlayerWindowLoaded();
        void PlayerWindowClose();
    }
}
