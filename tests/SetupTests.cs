/*
 * Drives Setup's private static members through reflection, reading the app and marker paths after
 * the redirect and deleting the temporary folder in Dispose. The tests check the Hash text format,
 * that ConfirmTarget accepts only an absent executable or one whose hash the marker records, that
 * Install and Remove leave an unrecorded executable untouched, that a failed install rolls back,
 * and that the embedded theme resource is a XAML ResourceDictionary.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

// One class, since Setup's static fields are shared state. Each test redirects root, link and desk
// into a fresh temporary folder and sets testing, as --test mode does.
public class SetupTests : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Passing true makes a missing Setup assembly fail at type load rather than yield null.
    /// </summary>
    static readonly Type setup = Type.GetType("Setup, Setup", true);
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
    /// folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    readonly string root, app, marker;

    public SetupTests()
    {
        root = Path.Combine(dir, "Program");
        Directory.CreateDirectory(root);
        Set("root", root);
        Set("link", Path.Combine(dir, "Start.lnk"));
        Set("desk", Path.Combine(dir, "Desktop.lnk"));
        Set("testing", true);
        // Read only after root is set; later tests expect both files inside root.
        app = (string)setup.GetProperty("app", Private).GetValue(null);
        marker = (string)setup.GetProperty("marker", Private).GetValue(null);
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// With only NonPublic and Static flags, a public or instance member is not found, and the null
    /// lookup then throws.
    /// </summary>
    static void Set(string field, object value) => setup.GetField(field, Private).SetValue(null, value);

    static object Call(string method, params object[] args) => setup.GetMethod(method, Private).Invoke(null, args);

    // Reflection wraps what the method throws.
    static void ThrowsIO(string method, params object[] args) =>
        Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => Call(method, args)).InnerException);

    // Runs Install with the marker step forced to fail, as --test mode does.
    static void FailingInstall()
    {
        Set("simulateFailure", true);
        // The finally clears the shared flag even when the assertion fails, so later tests install
        // normally.
        try { ThrowsIO("Install", false); }
        finally { Set("simulateFailure", false); }
    }

    [Fact]
    public void HashGivesTheMarkerText()
    {
        string file = Path.Combine(dir, "abc.txt");
        File.WriteAllText(file, "abc");
        string hash = (string)Call("Hash", file);
        Assert.Equal("BA-78-16-BF-8F-01-CF-EA-41-41-40-DE-5D-AE-22-23-B0-03-61-A3-96-17-7A-9C-B4-10-FF-61-F2-00-15-AD", hash);
        // 32 bytes at two hex digits each plus 31 hyphens gives 64 + 31 = 95.
        Assert.Equal(95, hash.Length);
    }

    [Fact]
    public void ConfirmTargetPassesOnlyARecordedExecutable()
    {
        // No executable passes; an executable with no marker, or with a non-matching marker,
        // throws; the marker holding its Hash passes.
        Call("ConfirmTarget");
        File.WriteAllText(app, "installed");
        ThrowsIO("ConfirmTarget");
        File.WriteAllText(marker, "00");
        ThrowsIO("ConfirmTarget");
        File.WriteAllText(marker, (string)Call("Hash", app));
        Call("ConfirmTarget");
    }

    [Fact]
    public void InstallAndRemoveRefuseAForeignExecutable()
    {
        byte[] foreign = { 1, 2, 3 };
        File.WriteAllBytes(app, foreign);
        ThrowsIO("Install", true);
        ThrowsIO("Remove");
        Assert.Equal(foreign, File.ReadAllBytes(app));
        // Only the executable remains, so nothing was written beside it.
        Assert.Equal(new[] { app }, Directory.GetFiles(root));
    }

    [Fact]
    public void FailedFreshInstallLeavesNothing()
    {
        FailingInstall();
        Assert.Empty(Directory.GetFiles(root));
    }

    [Fact]
    public void FailedInstallOverAnInstalledExecutableRestoresIt()
    {
        byte[] old = { 4, 5, 6 };
        File.WriteAllBytes(app, old);
        string hash = (string)Call("Hash", app);
        File.WriteAllText(marker, hash);
        FailingInstall();
        Assert.Equal(old, File.ReadAllBytes(app));
        Assert.Equal(hash, File.ReadAllText(marker));
        // Just the executable and marker remain, with no leftover copies.
        Assert.Equal(2, Directory.GetFiles(root).Length);
    }

    [Fact]
    public void ThemeIsAResourceDictionary()
    {
        XmlDocument theme = new XmlDocument();
        using (Stream s = setup.Assembly.GetManifestResourceStream("theme"))
            theme.Load(s);
        Assert.Equal("ResourceDictionary", theme.DocumentElement.LocalName);
        Assert.Equal("http://schemas.microsoft.com/winfx/2006/xaml/presentation", theme.DocumentElement.NamespaceURI);
    }
}
