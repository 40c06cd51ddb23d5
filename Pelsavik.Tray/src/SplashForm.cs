using Pelsavik.Core;

namespace Pelsavik.Tray;

internal sealed class SplashForm : Form
{
    private string _status;
    private readonly System.Windows.Forms.Timer _timer = new();

    private SplashForm(string status)
    {
        _status = status;
        var image = Assets.Image("splash.png");

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        // With AutoScaleMode None, the client area stays exactly the image size, so the fixed
        // pixel positions in OnPaint line up with the image.
        ClientSize = image.Size;
        BackgroundImage = image;
        BackgroundImageLayout = ImageLayout.None;
        DoubleBuffered = true;
        KeyPreview = true;
        Icon = Assets.AppIcon;
        Text = "Pelsavik";
        Cursor = Cursors.Hand;

        Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape or Keys.Space)
            {
                Close();
            }
        };
    }

    /// <summary>Startet das Programm: Bild + Status-Zeile, schließt selbständig nach der Bereitschaft.</summary>
    public static SplashForm ShowStartup()
    {
        var form = new SplashForm("Starte …");
        form.Show();
        // Refresh paints synchronously, so the window appears even if the thread stays busy
        // afterwards.
        form.Refresh();
        return form;
    }

    /// <summary>Manuelle Information.</summary>
    public static void ShowAbout(string info)
    {
        var form = new SplashForm(info);
        form.Show();
        form.Activate();
    }

    public void SetStatus(string text)
    {
        _status = text;
        // Refresh rather than Invalidate, so the new status is drawn immediately while startup
        // work holds the UI thread.
        Refresh();
    }

    public void CloseAfter(TimeSpan minimum, DateTime shownAt)
    {
        // Example: minimum 2 s, shown 0.5 s ago, gives 1.5 s remaining and a 1500 ms timer; after
        // 3 s it closes at once.
        TimeSpan remaining = minimum - (DateTime.Now - shownAt);
        if (remaining <= TimeSpan.Zero)
        {
            Close();
            return;
        }

        // Clamped to at least 1 ms.
        _timer.Interval = (int)Math.Max(1, remaining.TotalMilliseconds);
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Close();
        };
        _timer.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        int width = ClientSize.Width;
        int height = ClientSize.Height;

        using var tiny = new Font("Segoe UI", 8f);
        var dark = Color.FromArgb(0x1E, 0x29, 0x3B);

        string versionLine = "Version " + Assets.Version;
        Size versionSize = TextRenderer.MeasureText(g, versionLine, tiny, Size.Empty, TextFormatFlags.NoPadding);
        // Right-aligned so the text ends at x = 470 in image pixels.
        TextRenderer.DrawText(g, versionLine, tiny, new Point(470 - versionSize.Width, 86), Color.White,
            TextFormatFlags.NoPadding);

        string copyright = Assets.Copyright;
        Size copySize = TextRenderer.MeasureText(g, copyright, tiny, Size.Empty, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, copyright, tiny, new Point(width - copySize.Width - 8, height - copySize.Height - 6),
            dark, TextFormatFlags.NoPadding);

        if (!string.IsNullOrEmpty(_status))
        {
            TextRenderer.DrawText(g, _status, tiny, new Point(10, height - copySize.Height - 6), Color.White,
                TextFormatFlags.NoPadding);
        }

        using var border = new Pen(Color.FromArgb(90, 120, 150));
        // The 1-pixel pen draws one pixel past the given size, hence width - 1 and height - 1.
        g.DrawRectangle(border, 0, 0, width - 1, height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
