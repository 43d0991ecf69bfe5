using System.Runtime.InteropServices;
using System.Windows.Interop;
using Drawing = System.Drawing;
using WF = System.Windows.Forms;

namespace PelbeVan.App.Infrastructure;

/// <summary>What the tray icon shows; one image per state.</summary>
public enum TrayState { Waiting, Good, Warn, Bad, Paused, Locked }

/// <summary>
/// The notification-area icon (Windows Forms NotifyIcon, which also re-adds itself when Explorer
/// restarts). Left click opens the window, a balloon click opens the Live page, a right click asks
/// for the menu.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WF.NotifyIcon _icon = new();
    private readonly Dictionary<TrayState, Drawing.Icon> _images = [];
    private HwndSource? _focusWindow;

    public event Action? Activated;
    public event Action? BalloonClicked;
    public event EventHandler? MenuRequested;

    public TrayIcon()
    {
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WF.MouseButtons.Left) Activated?.Invoke();
            else if (e.Button == WF.MouseButtons.Right) MenuRequested?.Invoke(this, EventArgs.Empty);
        };
        _icon.BalloonTipClicked += (_, _) => BalloonClicked?.Invoke();
    }

    public void Show(TrayState state, string tip)
    {
        Update(state, tip);
        _icon.Visible = true;
    }

    public void Update(TrayState state, string tip)
    {
        _icon.Icon = ImageFor(state);
        // NotifyIcon refuses a tooltip longer than 127 characters.
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    /// <summary>A balloon / toast; important ones carry the warning icon.</summary>
    public void Notify(string title, string body, bool important) =>
        _icon.ShowBalloonTip(8000, title, body, important ? WF.ToolTipIcon.Warning : WF.ToolTipIcon.Info);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Brings a small window of this process to the front, so a menu opened from the tray closes when
    /// the user clicks elsewhere.
    /// </summary>
    public void FocusForMenu()
    {
        _focusWindow ??= new HwndSource(new HwndSourceParameters("PelbeVanTrayFocus")
        {
            Width = 0, Height = 0,
            WindowStyle = unchecked((int)0x80000000),   // WS_POPUP
            ExtendedWindowStyle = 0x00000080,           // WS_EX_TOOLWINDOW
        });
        SetForegroundWindow(_focusWindow.Handle);
    }

    /// <summary>Drawn state images: a filled dot in the state's colour (no icon art ships with the source).</summary>
    private Drawing.Icon ImageFor(TrayState state)
    {
        if (_images.TryGetValue(state, out var icon)) return icon;
        var color = state switch
        {
            TrayState.Good => Drawing.Color.FromArgb(0x3D, 0xD6, 0x8C),
            TrayState.Warn => Drawing.Color.FromArgb(0xFF, 0xB0, 0x20),
            TrayState.Bad => Drawing.Color.FromArgb(0xF0, 0x4A, 0x4A),
            TrayState.Locked => Drawing.Color.FromArgb(0x90, 0x90, 0x98),
            TrayState.Paused => Drawing.Color.FromArgb(0x70, 0x78, 0x88),
            _ => Drawing.Color.FromArgb(0xFF, 0xD4, 0x47),
        };
        using var bmp = new Drawing.Bitmap(32, 32);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var b = new Drawing.SolidBrush(color);
            g.FillEllipse(b, 3, 3, 26, 26);
        }
        // The icon owns no copy of the handle; Dispose destroys it.
        icon = Drawing.Icon.FromHandle(bmp.GetHicon());
        _images[state] = icon;
        return icon;
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        foreach (var i in _images.Values) { DestroyIcon(i.Handle); i.Dispose(); }
        _images.Clear();
        _focusWindow?.Dispose();
    }
}
