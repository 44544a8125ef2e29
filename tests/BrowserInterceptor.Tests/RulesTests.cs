/*
 * Tests the pure layout and settings rules: where the link preview is placed, which addresses
 * count as web addresses, and how the saved window size is read back by DPI and fitted to the
 * screen.
 */
namespace BrowserInterceptor.Tests;

public class RulesTests
{
    [Fact]
    public void GetPreviewBoundsPlacesThePreviewBesideTheAnchorInsideTheArea()
    {
        // A 400-wide preview at x 1900 would pass 1920, so it moves left to 1520 (1520 + 400 =
        // 1920) and sits at y 112. When the area is smaller than the preview, the bounds become
        // the area itself.
        Assert.Equal(new Rectangle(1520, 112, 400, 600), LinkPreviewForm.GetPreviewBounds(new Point(1900, 100), new Size(400, 600), new Rectangle(0, 0, 1920, 1080)));
        Assert.Equal(new Rectangle(100, 100, 300, 200), LinkPreviewForm.GetPreviewBounds(new Point(100, 900), new Size(400, 600), new Rectangle(100, 100, 300, 200)));
    }

    [Theory]
    [InlineData("http://example.test/a", true)]
    [InlineData("https://example.test/", true)]
    [InlineData("mailto:someone@example.test", false)]
    [InlineData(null, false)]
    public void IsWebAddressAcceptsOnlyAbsoluteHttpAndHttps(string? address, bool expected)
    {
        Assert.Equal(expected, LinkPreviewForm.IsWebAddress(address));
    }

    [Fact]
    public void WindowSizeIsScaledByDpiAndFallsBackOnBadFiles()
    {
        string folder = Sandbox.NewFolder();
        string path = Path.Combine(folder, "window.json");
        Size fallback = new(1080, 750);

        WindowSizePreferences.Write(path, new Size(800, 600), 96);
        Assert.Equal(new Size(800, 600), WindowSizePreferences.Read(path, fallback, 96));
        // The size saved at 96 DPI scales by 144 / 96 = 1.5 on reading, so 800 by 600 becomes 1200
        // by 900.
        Assert.Equal(new Size(1200, 900), WindowSizePreferences.Read(path, fallback, 144));

        File.WriteAllText(path, "{ not json");
        Assert.Equal(fallback, WindowSizePreferences.Read(path, fallback, 96));
        // Well-formed JSON with a DPI of 2000 is rejected like broken JSON or a missing file, and
        // all three give the fallback.
        File.WriteAllText(path, "{\"Width\":800,\"Height\":600,\"Dpi\":2000}");
        Assert.Equal(fallback, WindowSizePreferences.Read(path, fallback, 96));
        Assert.Equal(fallback, WindowSizePreferences.Read(Path.Combine(folder, "missing.json"), fallback, 96));
    }

    [Fact]
    public void FitClampsBetweenTheMinimumAndTheAvailableArea()
    {
        // A size below the minimum grows to the minimum, and one beyond the available area shrinks
        // to it. When the available area is smaller than the minimum (800 by 500 against 900 by
        // 600), the available area wins.
        Assert.Equal(new Size(900, 600), WindowSizePreferences.Fit(new Size(100, 100), new Size(900, 600), new Size(1920, 1080)));
        Assert.Equal(new Size(1920, 1080), WindowSizePreferences.Fit(new Size(5000, 5000), new Size(900, 600), new Size(1920, 1080)));
        Assert.Equal(new Size(800, 500), WindowSizePreferences.Fit(new Size(100, 100), new Size(900, 600), new Size(800, 500)));
    }
}
