/*
 * Installs, upgrades, self-tests or removes a per-user copy of the executable embedded as resource
 * "App", with Main picking the mode from the command line or else showing a small WPF window.
 * Install copies the payload to a temp file, swaps it into place and records its SHA-256 in a
 * marker file. Install, the upgrade path and Remove all call ConfirmTarget first, which refuses to
 * continue when the installed executable does not match the marker. The static path fields are
 * shared state: test mode redirects them before any other call, and the testing and
 * simulateFailure flags change how Remove and Install behave.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using StackPanel = System.Windows.Controls.StackPanel;
class Setup
{
    /// <summary>
    /// Not readonly because test mode reassigns it; app and marker are computed properties, so they
    /// follow the new root automatically.
    /// </summary>
    static string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Maidroom");
    static string app => Path.Combine(root, "Maidroom.exe");
    static string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Maidroom.lnk");
    static string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Maidroom.lnk");
    static string marker => Path.Combine(root, "Maidroom09.sha256");
    static bool testing, simulateFailure;
    /// <summary>
    /// Returns uppercase hex pairs joined by hyphens, so 32 bytes give 95 characters. Marker
    /// comparisons depend on this exact text, so changing the format would make every existing
    /// install fail ConfirmTarget.
    /// </summary>
    static string Hash(string f)
    {
        using FileStream s = File.OpenRead(f);
        using SHA256 h = SHA256.Create();
        return BitConverter.ToString(h.ComputeHash(s));
    }
    static void Shortcut(string path, bool delete)
    {
        // Late-bound COM shell object. CreateShortcut loads an existing .lnk at the path or starts
        // a blank one, which is why TargetPath can be read before deciding anything.
        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic sc = sh.CreateShortcut(path);
        // A shortcut at this path that points somewhere else is left untouched, whether the call
        // is creating or deleting.
        if (File.Exists(path) && !string.Equals(sc.TargetPath, app, StringComparison.OrdinalIgnoreCase))
            return;
        if (delete)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        sc.TargetPath = app;
        sc.WorkingDirectory = root;
        sc.Description = "Maidroom";
        // Uses the first icon embedded in the installed executable.
        sc.IconLocation = app + ",0";
        sc.Save();
    }
    static void ConfirmTarget()
    {
        if (!File.Exists(app)) return;
        // An existing executable with a missing or differing marker throws, so a file this
        // installer did not record is never overwritten or deleted. A missing executable passes,
        // which lets a fresh install proceed.
        if (!File.Exists(marker) || File.ReadAllText(marker) != Hash(app))
            throw new IOException("이 위치에 다른 실행 파일이 있어요. 파일을 확인해 주세요.");
    }
    static void Install(bool desktop)
    {
        Directory.CreateDirectory(root);
        ConfirmTarget();
        // Random name inside root keeps File.Replace and File.Move on one volume;
        // FileMode.CreateNew fails rather than overwrite an existing file.
        string next = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream output = new FileStream(next, FileMode.CreateNew, FileAccess.Write))
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("App"))
                resource.CopyTo(output);
            string hash = Hash(next);
            bool replacing = File.Exists(app);
            string backup = next + ".previous";
            string hashFile = next + ".sha";
            // The hash goes to a side file first so the marker can later be swapped in with a
            // single Replace or Move.
            File.WriteAllText(hashFile, hash);
            try
            {
                // File.Replace keeps the old executable as the backup file, which the rollback
                // below restores.
                if (replacing) File.Replace(next, app, backup);
                else File.Move(next, app);
                try
                {
                    // Test hook that makes the marker step fail after the executable has already
                    // been swapped.
                    if (simulateFailure) throw new IOException("test");
                    if (File.Exists(marker)) File.Replace(hashFile, marker, null);
                    else File.Move(hashFile, marker);
                }
                catch
                {
                    // Puts back the executable that matches the unchanged old marker, or removes
                    // the new one on a fresh install, so the executable and marker stay consistent
                    // before the exception is rethrown.
                    if (replacing) File.Replace(backup, app, null);
                    else File.Delete(app);
                    throw;
                }
                if (replacing) File.Delete(backup);
            }
            finally
            {
                if (File.Exists(hashFile)) File.Delete(hashFile);
            }
        }
        finally
        {
            // After a successful swap this file no longer exists; it is only left behind when
            // copying or swapping failed.
            if (File.Exists(next))
                File.Delete(next);
        }
        // Shortcuts are written only after the executable and marker are committed, so a failure
        // here leaves a working install without shortcuts.
        Shortcut(link, false);
        if (desktop) Shortcut(desk, false);
    }
    static void Remove()
    {
        ConfirmTarget();
        // Test mode leaves the per-user Run key alone. Otherwise the autostart value is deleted
        // only when it exactly equals the quoted install path followed by --tray.
        if (!testing && Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true) is RegistryKey run)
        using (run)
        {
            if (run.GetValue("Maidroom") as string == "\"" + app + "\" --tray")
                run.DeleteValue("Maidroom", false);
        }
        Shortcut(link, true); Shortcut(desk, true);
        if (File.Exists(app)) File.Delete(app);
        if (File.Exists(marker)) File.Delete(marker);
        // The folder is deleted only when nothing else remains in it.
        if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
            Directory.Delete(root);
    }
    [STAThread]
    public static int Main(string[] args)
    {
        // Silent install never creates a desktop shortcut and reports success as exit code 0 and
        // any failure as 1.
        if (args.Length == 1 && string.Equals(args[0], "/quiet", StringComparison.OrdinalIgnoreCase))
        {
            try { Install(false); return 0; }
            catch { return 1; }
        }
        if (args.Length == 2 && args[0] == "--test")
        {
            testing = true;
            // A fresh uniquely named folder per run keeps repeated tests from finding an earlier
            // install or earlier shortcuts.
            string parent = Path.Combine(Path.GetFullPath(args[1]), "install-" + Guid.NewGuid().ToString("N"));
            root = Path.Combine(parent, "Program");
            link = Path.Combine(parent, "Start.lnk");
            desk = Path.Combine(parent, "Desktop.lnk");
            try
            {
                Install(true);
                string h = Hash(app);
                // Exit codes: 2 means shortcuts missing after install, 5 means the forced failure
                // did not throw, 6 means rollback changed the executable or marker, 3 means
                // removal left files, 1 means any exception, with details written to
                // setup-error.txt.
                if (!File.Exists(link) || !File.Exists(desk)) return 2;
                simulateFailure = true;
                try
                {
                    try
                    {
                        // Expected to throw IOException from the marker step because
                        // simulateFailure is set, leaving the rollback path to be checked.
                        Install(true);
                        return 5;
                    }
                    catch (IOException)
                    {
                    }
                }
                finally
                {
                    simulateFailure = false;
                }
                // Both the executable and the marker must still carry the hash from the first
                // install.
                if (Hash(app) != h || File.ReadAllText(marker) != h)
                    return 6;
                Install(true);
                Remove();
                if (File.Exists(app) || File.Exists(link) || File.Exists(desk)) return 3;
                File.WriteAllText(Path.Combine(args[1], "setup-ok.txt"), "PASS install, shortcuts, rollback, reinstall, remove " + h);
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(args[1], "setup-error.txt"), ex.ToString()); return 1; }
        }
        if (args.Length == 2 && args[0] == "--upgrade" && int.TryParse(args[1], out int requestedPid))
        {
            try
            {
                try
                {
                    using Process old = Process.GetProcessById(requestedPid);
                    // Waits up to 15000 ms for the given process; a timeout throws into the outer
                    // handler, which shows the message and returns 1.
                    if (!old.WaitForExit(15000)) throw new IOException("이전 앱 종료를 기다리고 있습니다.");
                }
                catch (ArgumentException) { }
                ConfirmTarget();
                // Returns 4 when nothing is installed or the installed assembly version is not
                // older than this installer's. GetAssemblyName throws for a file that is not a
                // .NET assembly, which the outer catch reports.
                if (!File.Exists(app) || AssemblyName.GetAssemblyName(app).Version >= Assembly.GetExecutingAssembly().GetName().Version)
                    return 4;
                // A desktop shortcut is written again only if one already exists.
                Install(File.Exists(desk));
                Process.Start(app);
                return 0;
            }
            catch (Exception ex) { MessageBox.Show("업데이트 실패 · 기존 설치 상태를 확인하세요.\n" + ex.Message, "Maidroom"); return 1; }
        }
        // Any other argument combination exits with code 4 without showing a window.
        if (args.Length != 0) return 4;
        Application application = new Application();
        // The wording of the intro text depends only on whether a resource named "shop" is
        // embedded.
        bool trial = Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("shop");
        using (Stream theme = Assembly.GetExecutingAssembly().GetManifestResourceStream("theme"))
            application.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(theme));
        Window win = new Window { Title = "Maidroom 설치  ·  0.27", Width = 492, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, FontFamily = new FontFamily("Malgun Gothic") }; win.Background = new SolidColorBrush(Color.FromRgb(248, 247, 253));
        StackPanel p = new StackPanel { Margin = new Thickness(24) };
        win.Content = new Border{Child=p, Margin=new Thickness(16), CornerRadius=new CornerRadius(18), Background=Brushes.White};
        Style buttonStyle = (Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border CornerRadius='10' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate></Setter.Value></Setter><Style.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.8'/></Trigger></Style.Triggers></Style>"); win.Resources.Add(typeof(Button),buttonStyle);
        var purple=new SolidColorBrush(Color.FromRgb(103,59,202));
        p.Children.Add(new TextBlock { Text = "✦  Maidroom", FontWeight = FontWeights.Bold, Foreground=purple, FontSize = 24 });
        p.Children.Add(new TextBlock { Text = (trial ? "무료 체험  ·  리리와 함께 시작하세요." : "개발판  ·  메이드 5명을 모두 사용할 수 있어요.") + "\n\n설치 후 AI 연결에서 사용할 서비스를 선택하세요.\n기존 설정과 구매 코드는 유지됩니다.\n\n" + root, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,18), FontSize=13, LineHeight=21 });
        // Checked by default on a fresh install, or on a reinstall when a desktop shortcut already
        // exists.
        CheckBox desktop = new CheckBox { Content = "바탕화면에 바로 가기 만들기", IsChecked = !File.Exists(app) || File.Exists(desk) }; p.Children.Add(desktop);
        p.Children.Add(new TextBlock { Text = "제거 전 앱 설정에서 모든 AI 연결을 해제하고 브라우저에서 확장 프로그램을 삭제하세요.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,12), Foreground=Brushes.DimGray });
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal }; p.Children.Add(row);
        Button ok = new Button { Content = File.Exists(app) ? "다시 설치하고 실행" : "설치하고 실행", Background=purple, Foreground=Brushes.White, Padding=new Thickness(16,10,16,10), BorderThickness=new Thickness(0) }; row.Children.Add(ok);
        ok.Click += delegate {
            // An exception from Install or Process.Start keeps the window open and shows the
            // message, so the user can close the running app and retry.
            try { Install(desktop.IsChecked == true); Process.Start(app); win.Close(); }
            catch (Exception ex) { MessageBox.Show("실행 중인 메이드룸을 종료하고 다시 시도해 주세요.\n" + ex.Message, "Maidroom"); }
        };
        // The remove button is added only when an executable is already installed.
        if (File.Exists(app))
        {
            Button rm = new Button { Content = "앱 제거", Background=new SolidColorBrush(Color.FromRgb(245,240,253)), Foreground=purple, Margin = new Thickness(12,0,0,0), Padding=new Thickness(14,8,14,8) }; row.Children.Add(rm);
            rm.Click += delegate {
                if (MessageBox.Show("메이드룸 실행 파일과 바로 가기를 제거할까요?", "Maidroom", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                try { Remove(); win.Close(); }
                catch (Exception ex) { MessageBox.Show("메이드룸을 종료하고 다시 시도해 주세요.\n" + ex.Message); }
            };
        }
        // Blocks until the window closes and returns the application's exit code.
        return application.Run(win);
    }
}
