/*
 * Stands in for DrawingSurface from the Vortice.Wpf package (not on NuGet), the WPF element that
 * hosts Direct3D 11 drawing. It creates a Direct3D 11 device and an offscreen BGRA target of the
 * element's pixel size, raises LoadContent when loaded, Draw on every WPF frame and UnloadContent
 * when unloaded. The target is not shown on screen; without a Direct3D 11 device no event is raised.
 */
using System.Windows;
using System.Windows.Media;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Vortice.Wpf;

public class DrawingSurfaceEventArgs(DrawingSurface surface, ID3D11Device device, ID3D11DeviceContext context) : EventArgs
{
    public DrawingSurface Surface { get; } = surface;
    public ID3D11Device Device { get; } = device;
    public ID3D11DeviceContext Context { get; } = context;
}

public class DrawEventArgs(DrawingSurface surface, ID3D11Device device, ID3D11DeviceContext context)
    : DrawingSurfaceEventArgs(surface, device, context);

public class DrawingSurface : FrameworkElement
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _colorTexture;

    public event EventHandler<DrawingSurfaceEventArgs>? LoadContent;
    public event EventHandler<DrawEventArgs>? Draw;
    public event EventHandler<DrawingSurfaceEventArgs>? UnloadContent;

    public ID3D11RenderTargetView ColorTextureView { get; private set; } = null!;
    public int TextureWidth { get; private set; }
    public int TextureHeight { get; private set; }

    public DrawingSurface()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_device != null)
            return;
        if (D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0], out _device, out _context).Failure
            && D3D11.D3D11CreateDevice(null, DriverType.Warp, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0], out _device, out _context).Failure)
            return;
        LoadContent?.Invoke(this, new DrawingSurfaceEventArgs(this, _device!, _context!));
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        int width = Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX));
        int height = Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY));
        if (width != TextureWidth || height != TextureHeight)
        {
            ColorTextureView?.Dispose();
            _colorTexture?.Dispose();
            _colorTexture = _device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource));
            ColorTextureView = _device.CreateRenderTargetView(_colorTexture);
            TextureWidth = width;
            TextureHeight = height;
        }
        Draw?.Invoke(this, new DrawEventArgs(this, _device!, _context!));
        // This stub only flushes the finished frame; the package's element shows the texture in
        // the WPF window, but nothing here ever displays it.
        _context!.Flush();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_device == null)
            return;
        CompositionTarget.Rendering -= OnRendering;
        UnloadContent?.Invoke(this, new DrawingSurfaceEventArgs(this, _device, _context!));
        ColorTextureView?.Dispose();
        _colorTexture?.Dispose();
        _context?.Dispose();
        _device.Dispose();
        ColorTextureView = null!;
        _colorTexture = null;
        _context = null;
        _device = null;
        TextureWidth = TextureHeight = 0;
    }
}
