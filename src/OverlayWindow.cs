using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A borderless, layered window that never takes focus or clicks and stays out of the taskbar.
/// It is shown and hidden with SetWindowPos, so Visible and Hide ask and move the native window
/// rather than the Form's own flag.
/// </summary>
internal sealed class OverlayWindow : Form {
    // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW = 134742176.
    internal const int ExtendedStyles = 0x08000000 | 0x00080000 | 0x00000020 | 0x00000080;
    // 153 of 255 is the 60% opacity that the diagnostics report.
    internal const byte ConstantAlpha = 153;
    internal OverlayWindow(){ FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { CreateParams p=base.CreateParams; p.ExStyle|=ExtendedStyles; return p; } }
    internal new bool Visible { get { return IsHandleCreated && OverlayNative.IsWindowVisible(Handle); } }
    internal new void Hide(){ if(IsHandleCreated) OverlayNative.SetWindowPos(Handle,IntPtr.Zero,0,0,0,0,OverlayNative.SWP_HIDEWINDOW|OverlayNative.SWP_NOMOVE|OverlayNative.SWP_NOSIZE|OverlayNative.SWP_NOZORDER|OverlayNative.SWP_NOACTIVATE); }
    /// <summary>
    /// Pushes the premultiplied raster at per-pixel alpha (AC_SRC_ALPHA) with ConstantAlpha, then
    /// shows the window topmost without activation.
    /// </summary>
    internal void Present(Bitmap raster,Rectangle bounds){
        IntPtr screen=OverlayNative.GetDC(IntPtr.Zero), memory=OverlayNative.CreateCompatibleDC(screen), bitmap=raster.GetHbitmap(Color.FromArgb(0)), old=OverlayNative.SelectObject(memory,bitmap);
        try {
            OverlayNative.Point at=new OverlayNative.Point{X=bounds.X,Y=bounds.Y}, from=new OverlayNative.Point();
            OverlayNative.Size size=new OverlayNative.Size{Width=bounds.Width,Height=bounds.Height};
            OverlayNative.Blend blend=new OverlayNative.Blend{BlendOp=0,BlendFlags=0,SourceConstantAlpha=ConstantAlpha,AlphaFormat=1};
            // 2 is ULW_ALPHA.
            OverlayNative.UpdateLayeredWindow(Handle,screen,ref at,ref size,memory,ref from,0,ref blend,2);
            OverlayNative.SetWindowPos(Handle,OverlayNative.Topmost,bounds.X,bounds.Y,bounds.Width,bounds.Height,OverlayNative.SWP_NOACTIVATE|OverlayNative.SWP_SHOWWINDOW);
        } finally { OverlayNative.SelectObject(memory,old); OverlayNative.DeleteObject(bitmap); OverlayNative.DeleteDC(memory); OverlayNative.ReleaseDC(IntPtr.Zero,screen); }
    }
}
