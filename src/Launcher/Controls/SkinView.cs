/*
 * Renders a character skin image as a textured 3D figure in a WPF Viewport3D and keeps it moving.
 * Load fetches the skin over HTTP by key, and Show decodes given PNG bytes; both convert the image
 * to Bgra32 and pass it to Build. Build upscales the texture, detects the 32-pixel-tall legacy
 * layout and slim arms, and assembles one box per body part plus slightly larger overlay boxes.
 * Mouse drags and a 16 ms timer both write the shared yaw rotation, and the timer also swings the
 * two arm rotations. The _loadedKey field links both loaders so a late download cannot replace
 * newer content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Launcher.Controls;

public class SkinView : Border
{
    /// <summary>
    /// Each skin texel becomes an 8×8 block in the baked texture, so a 64×64 skin becomes 512×512.
    /// </summary>
    const int Scale = 8;

    /// <summary>
    /// Last mouse position while the left button is held; null means no drag, which lets Animate
    /// apply inertia and drift.
    /// </summary>
    Point? _drag;
    /// <summary>
    /// Degrees of yaw per mouse move; after release Animate keeps applying it and shrinks it each
    /// tick.
    /// </summary>
    double _velocity;
    /// <summary>
    /// Advanced by a fixed 0.016 per tick rather than measured, so the motion speed follows the
    /// timer rate.
    /// </summary>
    double _time;
    /// <summary>
    /// Either a skin key, a unique png: token set by Show, or null.
    /// </summary>
    string? _loadedKey;

    /// <summary>
    /// Hit testing is off so clicks land on the Border, whose transparent background makes the
    /// whole area clickable.
    /// </summary>
    readonly Viewport3D _viewport = new()
    {
        ClipToBounds = false,
        IsHitTestVisible = false
    };
    readonly ModelVisual3D _visual = new();
    /// <summary>
    /// These rotations are created once and referenced by every model Build returns, so the timer
    /// and mouse move the current figure without rebuilding it.
    /// </summary>
    readonly AxisAngleRotation3D _yaw = new(new Vector3D(0, 1, 0), -25);
    readonly AxisAngleRotation3D _leftArm = new(new Vector3D(1, 0, 0), 0);
    readonly AxisAngleRotation3D _rightArm = new(new Vector3D(1, 0, 0), 0);
    readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromMilliseconds(16) };

    public SkinView()
    {
        Background = Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.SizeWE;
        Child = _viewport;

        _viewport.Camera = new PerspectiveCamera(new Point3D(0, 4, 62), new Vector3D(0, -0.06, -1), new Vector3D(0, 1, 0), 40);

        _viewport.Children.Add(_visual);

        _viewport.Children.Add(new ModelVisual3D
        {
            Content = new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromRgb(150, 150, 160)),
                    new DirectionalLight(Color.FromRgb(120, 115, 110), new Vector3D(-0.6, -0.5, -1))
                }
            }
        });

        _idle.Tick += (_, _) => Animate();
        // The timer runs only while the control is loaded.
        Loaded += (_, _) => _idle.Start();
        Unloaded += (_, _) => _idle.Stop();

        MouseLeftButtonDown += (_, e) =>
        {
            _drag = e.GetPosition(this);
            // Capture keeps MouseMove and the button-up event arriving even after the pointer
            // leaves the control.
            CaptureMouse();
        };
        MouseLeftButtonUp += (_, _) =>
        {
            _drag = null;
            ReleaseMouseCapture();
        };
        MouseMove += (_, e) =>
        {
            if (_drag is not Point a)
                return;
            var b = e.GetPosition(this);
            // A 10 px drag gives 8 degrees; the last value becomes the spin speed after release.
            _velocity = (b.X - a.X) * 0.8;
            _yaw.Angle += _velocity;
            _drag = b;
        };
    }

    public async Task Load(HttpClient http, string? key)
    {
        // A repeat of the current key, including null twice, does nothing.
        if (key == _loadedKey)
            return;
        // The key is recorded before the await, so a later call supersedes this one and the check
        // after the download drops the stale result; a failed download puts the shown key back.
        var shown = _loadedKey;
        _loadedKey = key;

        if (key is null)
        {
            _visual.Content = null;
            return;
        }

        try
        {
            var data = await http.GetByteArrayAsync($"https://mc-heads.net/skin/{Uri.EscapeDataString(key)}");
            if (key != _loadedKey)
                return;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();

            _visual.Content = Build(new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0));
        }
        catch
        {
            // keep the last model on failure, and let this key be loaded again
            if (key == _loadedKey)
                _loadedKey = shown;
        }
    }

    public void Show(byte[] png)
    {
        // A fresh unique key makes any pending Load discard its result and lets a later Load of
        // any key run again.
        _loadedKey = $"png:{Guid.NewGuid()}";

        try
        {
            var bitmap = BitmapDecoder.Create(new MemoryStream(png),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            _visual.Content = Build(new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0));
        }
        catch
        {
            // Unlike Load, a bad image clears the figure.
            _visual.Content = null;
        }
    }

    void Animate()
    {
        _time += 0.016;
        if (_drag is null)
        {
            // Inertia loses 8% per tick, so 8 degrees drops to about 3.5 after 10 ticks; the sine
            // term adds at most 0.05 degrees per tick.
            _velocity *= 0.92;
            _yaw.Angle += _velocity + Math.Sin(_time * 0.6) * 0.05;
        }

        // Arms swing opposite each other up to 4 degrees, with a period of about 3.9 s.
        var sway = Math.Sin(_time * 1.6) * 4;
        _leftArm.Angle = sway;
        _rightArm.Angle = -sway;
    }

    Model3DGroup Build(BitmapSource skin)
    {
        var legacy = skin.PixelHeight == 32;

        var pixels = new byte[skin.PixelWidth * skin.PixelHeight * 4];
        skin.CopyPixels(pixels, skin.PixelWidth * 4, 0);
        // Column 54, row 25 lies in the back face of a 4-wide arm but past the last column of a
        // 3-wide arm, so a transparent texel there marks a slim skin.
        var slim = !legacy && pixels[(25 * skin.PixelWidth + 54) * 4 + 3] == 0;

        var brush = new ImageBrush(Upscale(skin, pixels))
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 1, 1)
        };
        // One frozen brush and material are shared by every box.
        brush.Freeze();
        var material = new DiffuseMaterial(brush);
        material.Freeze();

        var size = new Size(skin.PixelWidth, skin.PixelHeight);
        // The group transform references _yaw, so changing its angle turns the whole figure.
        var group = new Model3DGroup { Transform = new RotateTransform3D(_yaw) };

        // Overlays are added only after every base box, so they come later in the group.
        var overlays = new List<GeometryModel3D>();
        // The overlay box keeps the base texel size s, so it samples a region the same size as the
        // base part while being drawn larger by inflate on each side.
        void Part(Rect3D box, Point uv, Point overlayUv, double inflate = 0, Transform3D? transform = null, bool overlay = true)
        {
            var s = new Size3D(box.SizeX, box.SizeY, box.SizeZ);
            group.Children.Add(Box(box, s, uv, size, material, transform));
            if (overlay && !legacy)
                overlays.Add(Box(Inflate(box, inflate), s, overlayUv, size, material, transform));
        }

        double armW = slim ? 3 : 4;
        // Slim or not, the arm's inner edge stays at x=4, touching the torso: 6−2 and 5.5−1.5.
        double armX = slim ? 5.5 : 6;

        Part(new Rect3D(-4, 8, -4, 8, 8, 8), new(0, 0), new(32, 0), 0.5);
        Part(new Rect3D(-4, -4, -2, 8, 12, 4), new(16, 16), new(16, 32), 0.25);
        // The arm spans y −4 to 8, so the pivot at y=8 is its shoulder.
        Part(new Rect3D(-armX - armW / 2, -4, -2, armW, 12, 4), new(40, 16), new(40, 32), 0.25, Pivot(_rightArm, -armX));
        // The new layout gives the left arm its own texture region; the legacy layout reuses the
        // right arm's.
        Part(new Rect3D(armX - armW / 2, -4, -2, armW, 12, 4), legacy ? new(40, 16) : new(32, 48), new(48, 48), 0.25, Pivot(_leftArm, armX));
        Part(new Rect3D(-4, -16, -2, 4, 12, 4), new(0, 16), new(0, 32), 0.25);
        Part(new Rect3D(0, -16, -2, 4, 12, 4), legacy ? new(0, 16) : new(16, 48), new(0, 48), 0.25);

        foreach (var o in overlays)
            group.Children.Add(o);

        // Legacy format: the head overlay is drawn only when it has transparent pixels.
        if (legacy && HasTransparency(pixels, skin.PixelWidth, new Int32Rect(32, 0, 32, 16)))
            group.Children.Add(Box(Inflate(new Rect3D(-4, 8, -4, 8, 8, 8), 0.5), new Size3D(8, 8, 8), new(32, 0), size, material, null));

        return group;
    }

    /// <summary>
    /// The stride here is the width in pixels, not bytes; an empty rectangle returns false.
    /// </summary>
    static bool HasTransparency(byte[] pixels, int stride, Int32Rect r)
    {
        for (var y = r.Y; y < r.Y + r.Height; y++)
        for (var x = r.X; x < r.X + r.Width; x++)
            if (pixels[(y * stride + x) * 4 + 3] < 128)
                return true;
        return false;
    }

    static Transform3D Pivot(AxisAngleRotation3D rotation, double x)
        => new RotateTransform3D(rotation, x, 8, 0);

    /// <summary>
    /// An 8-unit cube grown by 0.5 becomes 9 units wide, starting at −4.5.
    /// </summary>
    static Rect3D Inflate(Rect3D r, double d) => new(r.X - d, r.Y - d, r.Z - d, r.SizeX + 2 * d, r.SizeY + 2 * d, r.SizeZ + 2 * d);

    /// <summary>
    /// Faces follow the skin net: the top row holds the top and bottom faces, and the row below
    /// holds left, front, right and back, each offset by the depth t.Z; for the head at (0,0), the
    /// front is at (8,8), the back at (24,8) and the top at (8,0).
    /// </summary>
    static GeometryModel3D Box(Rect3D r, Size3D t, Point uv, Size tex, Material material, Transform3D? transform)
    {
        var (ux, uy) = (uv.X, uv.Y);
        var mesh = new MeshGeometry3D();

        void Face(Point3D tl, Point3D tr, Point3D br, Point3D bl, double tx, double ty, double tw, double th)
        {
            // Each face adds four vertices, so its indices start from the current count.
            var i = mesh.Positions.Count;
            mesh.Positions.Add(tl); mesh.Positions.Add(tr); mesh.Positions.Add(br); mesh.Positions.Add(bl);
            // small inset avoids bleed between adjacent faces
            mesh.TextureCoordinates.Add(new((tx + 0.02) / tex.Width, (ty + 0.02) / tex.Height));
            mesh.TextureCoordinates.Add(new((tx + tw - 0.02) / tex.Width, (ty + 0.02) / tex.Height));
            mesh.TextureCoordinates.Add(new((tx + tw - 0.02) / tex.Width, (ty + th - 0.02) / tex.Height));
            mesh.TextureCoordinates.Add(new((tx + 0.02) / tex.Width, (ty + th - 0.02) / tex.Height));
            // Triangles tl-bl-br and tl-br-tr wind counter-clockwise seen from outside, which WPF
            // treats as the front side.
            foreach (var k in new[] { 0, 3, 2, 0, 2, 1 })
                mesh.TriangleIndices.Add(i + k);
        }

        // Lowercase names are the minimum corner, uppercase the maximum.
        double x = r.X, X = r.X + r.SizeX, y = r.Y, Y = r.Y + r.SizeY, z = r.Z, Z = r.Z + r.SizeZ;

        Face(new(x, Y, Z), new(X, Y, Z), new(X, y, Z), new(x, y, Z), ux + t.Z, uy + t.Z, t.X, t.Y); // front
        Face(new(X, Y, z), new(x, Y, z), new(x, y, z), new(X, y, z), ux + t.Z + t.X + t.Z, uy + t.Z, t.X, t.Y); // back
        Face(new(x, Y, z), new(x, Y, Z), new(x, y, Z), new(x, y, z), ux, uy + t.Z, t.Z, t.Y); // left
        Face(new(X, Y, Z), new(X, Y, z), new(X, y, z), new(X, y, Z), ux + t.Z + t.X, uy + t.Z, t.Z, t.Y); // right
        Face(new(x, Y, z), new(X, Y, z), new(X, Y, Z), new(x, Y, Z), ux + t.Z, uy, t.X, t.Z); // top
        Face(new(x, y, Z), new(X, y, Z), new(X, y, z), new(x, y, z), ux + t.Z + t.X, uy, t.X, t.Z); // bottom

        mesh.Freeze();
        return new GeometryModel3D(mesh, material) { Transform = transform };
    }

    // Bake a nearest-neighbour upscale so the pixel art stays sharp when rendered.
    static BitmapSource Upscale(BitmapSource src, byte[] pixels)
    {
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        var W = w * Scale;
        var H = h * Scale;
        var up = new byte[W * H * 4];

        // Each target pixel copies 4 bytes from texel (x/Scale, y/Scale); target (17,3) reads
        // source (2,0).
        for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++)
            Buffer.BlockCopy(pixels, ((y / Scale) * w + (x / Scale)) * 4, up, (y * W + x) * 4, 4);

        // At 96 DPI, one pixel equals one device-independent unit.
        var bitmap = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, up, W * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
