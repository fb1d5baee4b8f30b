/*
 * A WPF setup wizard that either writes a verification report about its packed resources or guides
 * the user through installing, repairing or removing a program with Windows Installer. Started
 * with "--verify-package" and an output path, it runs the msiexec argument self-test, hashes four
 * resources into a JSON file and exits. Otherwise MainWindow reads the current registration from
 * the current user's registry, sets which actions are allowed, and moves through four pages:
 * welcome, conditions, progress and completion. On the conditions page, Next validates the target
 * folder, checks for a running copy there, installs the WebView2 runtime if it is absent, extracts
 * the MSI to a per-run temp folder and runs msiexec. The busy flag blocks closing and repeat
 * clicks until that work finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DataScanSetup;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The verify mode needs exactly two arguments; any other command line opens the wizard.
        if (e.Args.Length == 2 && e.Args[0] == "--verify-package")
        {
            // The quoting self-test runs first, so a broken formatter aborts before any report is
            // written.
            if (!MsiArguments.SelfTest()) throw new InvalidOperationException("MSI command-line self-test failed");
            var report = new Dictionary<string, object>();
            foreach (var name in new[] { "app.msi", "WebView2Setup.exe", "conditions.ru.txt", "app.ico" })
            {
                using var resource = GetResourceStream(new Uri("pack://application:,,,/Resources/" + name))?.Stream
                    ?? throw new InvalidOperationException("Missing setup resource");
                using var memory = new MemoryStream();
                resource.CopyTo(memory);
                // Each resource is recorded by name with its byte length and the lowercase hex
                // SHA-256 of its full content.
                report[name] = new { length = memory.Length, sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())).ToLowerInvariant() };
            }
            // CreateNew makes the run fail if the report file already exists instead of
            // overwriting it.
            using (var output = new FileStream(e.Args[1], FileMode.CreateNew))
                System.Text.Json.JsonSerializer.Serialize(output, new {
                    version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                    windowsInstallerSelfTest = true,
                    resources = report
                });
            // Returning after Shutdown keeps the main window from being created in verify mode.
            Shutdown();
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Current-user registry subkey read for ProductCode, Version and InstallFolder.
    /// </summary>
    const string Registration = @"Software\K-Business\DataScan";
    /// <summary>
    /// Unique per-run folder that holds the extracted installers and msi.log.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "EldaZo-DataScan-Setup", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Settings folder shown to the user; ValidatePath also refuses it and anything under it as a
    /// target.
    /// </summary>
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "K-Business", "DataMatrixScan");
    readonly string? installedCode;
    readonly Version candidate;
    /// <summary>
    /// busy is true while installers run; succeeded is set only after every post-install check
    /// passes.
    /// </summary>
    bool busy, succeeded;
    /// <summary>
    /// Current page index: 0 welcome, 1 conditions, 2 progress, 3 complete.
    /// </summary>
    int page;

    public MainWindow()
    {
        InitializeComponent();
        candidate = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 2, 4);
        VersionLabel.Text = "Версия " + candidate.ToString(3);
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Registration);
        // installedCode stays null when the key or value is absent, which disables repair and
        // removal below.
        installedCode = key?.GetValue("ProductCode") as string;
        string? version = key?.GetValue("Version") as string;
        InstallPath.Text = key?.GetValue("InstallFolder") as string
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "K-Business", "DataScan");
        DataPath.Text = data;
        ConditionsText.Text = ReadText("conditions.ru.txt");
        ExistingInfo.Text = installedCode == null
            ? "Программа ещё не установлена этим мастером."
            : "Найдена установленная версия " + version + ". Настройки будут сохранены.";
        RepairChoice.IsEnabled = RemoveChoice.IsEnabled = installedCode != null;
        if (Version.TryParse(version, out var installedVersion) && installedVersion != new Version(candidate.ToString(3)))
            RepairChoice.IsEnabled = false;
        // A newer registered version, such as 1.3.0 against 1.2.4, leaves removal as the only
        // choice.
        if (Version.TryParse(version, out var installedBuild) && installedBuild > new Version(candidate.ToString(3)))
        {
            InstallChoice.IsEnabled = false;
            RepairChoice.IsEnabled = false;
            RemoveChoice.IsChecked = true;
            ExistingInfo.Text += " Установка более старой версии запрещена.";
        }
        RuntimeInfo.Text = RuntimeInstalled()
            ? "Microsoft Edge WebView2 Runtime установлен."
            : "Microsoft Edge WebView2 Runtime отсутствует. При установке он будет загружен с серверов Microsoft; нужен интернет.";
        Loaded += (_, _) =>
        {
            // The window is clamped to the work area with a 24-pixel margin before the first page
            // is shown.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
            Show(0);
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while an installer is running.
        if (busy) e.Cancel = true;
        base.OnClosing(e);
    }
    void ActionChanged(object? _, RoutedEventArgs? __)
    {
        // Returns early while these controls are still null.
        if (Next == null || InstallPath == null) return;
        // The folder can be edited only for a fresh install; with a registration present the
        // registered folder is used.
        bool install = InstallChoice.IsChecked == true && installedCode == null;
        InstallPath.IsReadOnly = !install;
        Browse.IsEnabled = install;
        if (page == 1) Next.IsEnabled = Acknowledged.IsChecked == true;
    }
    void BrowseClick(object? s, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Выберите папку для файлов ДатаСкан",
            UseDescriptionForTitle = true,
            SelectedPath = InstallPath.Text
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) InstallPath.Text = dialog.SelectedPath;
    }
    void CancelClick(object? s, RoutedEventArgs e) => Close();
    void BackClick(object? s, RoutedEventArgs e) => Show(0);

    /// <summary>
    /// Switches the visible page and the button states; Next is hidden during progress and is
    /// labelled with the chosen action on the conditions page.
    /// </summary>
    void Show(int selected)
    {
        page = selected;
        Welcome.Visibility = selected == 0 ? Visibility.Visible : Visibility.Collapsed;
        Conditions.Visibility = selected == 1 ? Visibility.Visible : Visibility.Collapsed;
        ProgressPage.Visibility = selected == 2 ? Visibility.Visible : Visibility.Collapsed;
        Complete.Visibility = selected == 3 ? Visibility.Visible : Visibility.Collapsed;
        Back.Visibility = selected == 1 ? Visibility.Visible : Visibility.Collapsed;
        Cancel.Visibility = selected < 3 ? Visibility.Visible : Visibility.Collapsed;
        Cancel.IsEnabled = !busy;
        Next.Visibility = selected == 2 ? Visibility.Collapsed : Visibility.Visible;
        Next.Content = selected == 1 ? (RemoveChoice.IsChecked == true ? "Удалить"
            : RepairChoice.IsChecked == true ? "Восстановить" : "Установить") : selected == 3 ? "Закрыть" : "Далее";
        Next.IsEnabled = selected != 1 || Acknowledged.IsChecked == true;
        // Reapplies the folder editing rules for the current choice.
        ActionChanged(null, null);
    }

    /// <summary>
    /// Exceptions in the install steps are caught here, so every run ends on the completion page
    /// with either a result or the error message.
    /// </summary>
    async void NextClick(object? s, RoutedEventArgs e)
    {
        if (page == 0) { Show(1); return; }
        if (page == 3)
        {
            // The guide and the program are opened only after a successful install or repair, and
            // Open skips files that do not exist.
            if (succeeded && RemoveChoice.IsChecked != true)
            {
                if (GuideAfter.IsChecked == true) Open(Path.Combine(InstallPath.Text, "Documentation", "UserGuide.ru.pdf"));
                if (LaunchAfter.IsChecked == true) Open(Path.Combine(InstallPath.Text, "DataScan.exe"));
            }
            Close();
            return;
        }
        // Ignores clicks unless on the conditions page, acknowledged and not already running.
        if (page != 1 || Acknowledged.IsChecked != true || busy) return;
        try
        {
            // Validation and the running-process check happen before busy is set, so their errors
            // go straight to the completion page.
            string target = ValidatePath(InstallPath.Text);
            EnsureApplicationClosed(target);
            busy = true;
            Show(2);
            Directory.CreateDirectory(work);
            // WebView2 is installed only for install or repair, and the registry is checked again
            // afterwards because a zero exit code alone is not accepted.
            if (RemoveChoice.IsChecked != true && !RuntimeInstalled())
            {
                ProgressText.Text = "Устанавливаем официальный Microsoft Edge WebView2 Runtime. Требуется подключение к интернету.";
                int code = await Run(Extract("WebView2Setup.exe"), "/silent", "/install");
                if (code != 0 || !RuntimeInstalled())
                    throw new InvalidOperationException($"Не удалось установить WebView2 (код {code}). Проверьте интернет и повторите установку. ДатаСкан пока не изменён.");
            }
            string msi = Extract("app.msi");
            ProgressText.Text = RemoveChoice.IsChecked == true
                ? "Удаляем файлы программы. Настройки остаются."
                : "Устанавливаем файлы программы и ярлыки. Настройки остаются.";
            // Removal uses the registered product code, repair reinstalls from the extracted MSI
            // with /fvamus, and install passes INSTALLFOLDER; every mode writes a verbose log to
            // the work folder.
            int exit = await Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                RemoveChoice.IsChecked == true ? new[] { "/x", RequireCode(), "/qn", "/norestart", "/l*v", Path.Combine(work, "msi.log") }
                : RepairChoice.IsChecked == true ? new[] { "/fvamus", msi, "/qn", "/norestart", "/l*v", Path.Combine(work, "msi.log") }
                : new[] { "/i", msi, "/qn", "/norestart", "INSTALLFOLDER=" + target, "/l*v", Path.Combine(work, "msi.log") });
            if (exit != 0 && exit != 3010)
                throw new InvalidOperationException($"Windows Installer вернул код {exit}. Файл журнала: {Path.Combine(work, "msi.log")}");
            // An install or repair counts only if DataScan.exe exists in the target folder
            // afterwards.
            if (RemoveChoice.IsChecked != true && !File.Exists(Path.Combine(target, "DataScan.exe")))
                throw new InvalidOperationException("Windows Installer завершил работу, но файл ДатаСкана не найден. Проверьте журнал установки.");
            succeeded = true;
            CompleteTitle.Text = RemoveChoice.IsChecked == true ? "Программа удалена" : "ДатаСкан установлен";
            CompleteText.Text = RemoveChoice.IsChecked == true ? "Настройки сохранены:\n" + data
                : "Папка программы:\n" + target + "\n\nНастройки:\n" + data;
            if (exit == 3010) CompleteText.Text += "\n\nWindows рекомендует перезагрузку. Сохраните работу и перезагрузите компьютер.";
        }
        catch (Exception ex)
        {
            // succeeded stays false, so the launch options stay hidden and nothing is opened on
            // Close.
            CompleteTitle.Text = "Операция не завершена";
            CompleteText.Text = ex.Message;
        }
        finally
        {
            busy = false;
            GuideAfter.Visibility = LaunchAfter.Visibility = succeeded && RemoveChoice.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
            LogInfo.Text = "Журнал установки: " + Path.Combine(work, "msi.log");
            Show(3);
        }
    }

    string RequireCode()
    {
        // The registered ProductCode must parse as a GUID before it is passed to msiexec /x.
        if (!Guid.TryParse(installedCode, out _)) throw new InvalidOperationException("Не найдена регистрация установленной программы.");
        return installedCode!;
    }
    /// <summary>
    /// Returns a normalized folder without a trailing separator or throws with a user message. The
    /// full-path check runs on the untrimmed input.
    /// </summary>
    string ValidatePath(string value)
    {
        if (!Path.IsPathFullyQualified(value))
            throw new InvalidOperationException("Выберите полный путь к папке программы.");
        string target = Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar);
        if (target.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            throw new InvalidOperationException("Недопустимые символы в пути установки.");
        // Rejects a drive root: "C:\" becomes "C:", which equals the trimmed root.
        if (target.Equals(Path.GetPathRoot(target)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выберите отдельную папку программы, а не корень диска.");
        // The prefix test appends a backslash so that "C:\WindowsApps" is not treated as inside
        // "C:\Windows".
        if (new[] {
                data,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            }.Any(p => target.Equals(p, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(p.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Папка программы не должна совпадать с системной папкой или папкой пользовательских данных.");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (target.Equals(home, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выберите отдельную папку программы, а не весь профиль Windows.");
        return target;
    }

    /// <summary>
    /// Any DataScan process whose executable sits directly in the target folder stops the run. A
    /// Win32Exception while reading a process module is turned into a request to close the program.
    /// </summary>
    static void EnsureApplicationClosed(string target)
    {
        foreach (var process in Process.GetProcessesByName("DataScan"))
        using (process) try
        {
            string? executable = process.MainModule?.FileName;
            if (executable != null && (Path.GetDirectoryName(executable)?.TrimEnd('\\')
                .Equals(target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ?? false))
                throw new InvalidOperationException("Закройте установленный ДатаСкан и повторите запуск мастера. Незавершённая обработка PDF не будет прервана автоматически.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException("Не удалось проверить работающий ДатаСкан. Закройте его перед установкой.");
        }
    }

    /// <summary>
    /// Copies a packed resource into the work folder and returns the file path, replacing any file
    /// with the same name.
    /// </summary>
    string Extract(string name)
    {
        using var resource = Resource(name);
        string path = Path.Combine(work, name);
        using var output = File.Create(path);
        resource.CopyTo(output);
        return path;
    }
    static Stream Resource(string name)
        => System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/" + name))?.Stream
           ?? throw new InvalidOperationException("В установщике отсутствует необходимый компонент.");
    static string ReadText(string name)
    {
        using var reader = new StreamReader(Resource(name));
        return reader.ReadToEnd();
    }
    static void Open(string path)
    {
        if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
    /// <summary>
    /// msiexec gets one preformatted argument string because ArgumentList would quote a whole
    /// PROPERTY=value token; other programs get the list form. The exit code is returned once the
    /// process ends.
    /// </summary>
    static async Task<int> Run(string executable, params string[] arguments)
    {
        var p = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileName(executable).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            p.Arguments = MsiArguments.Format(arguments);
        else foreach (string argument in arguments) p.ArgumentList.Add(argument);
        using var process = Process.Start(p) ?? throw new InvalidOperationException("Не удалось запустить компонент установки.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
    static bool RuntimeInstalled()
    {
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
        {
            using var p = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            using var k = p.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            if (Version.TryParse(k?.GetValue("pv") as string, out var v) && v > new Version(0,0,0,0)) return true;
        }
        return false;
    }
}
/// <summary>
/// Builds msiexec command lines, quoting property values in the PROPERTY="value" form.
/// </summary>
static class MsiArguments
{
    public static string Format(IEnumerable<string> arguments)
        => string.Join(" ", arguments.Select(argument =>
        {
            // Quotes and line breaks are rejected because they could split or end an argument.
            if (argument.Contains('"') || argument.Contains('\r') || argument.Contains('\n'))
                throw new ArgumentException("Invalid installer argument");
            int equals = argument.IndexOf('=');
            // Property values are always quoted, with trailing backslashes removed so none escapes
            // the closing quote: INSTALLFOLDER=C:\Apps\ becomes INSTALLFOLDER="C:\Apps".
            if (equals > 0 && !argument.StartsWith('/'))
                return argument[..equals] + "=\"" + argument[(equals + 1)..].TrimEnd('\\') + "\"";
            // Switches and paths are quoted only when they contain whitespace.
            return argument.Any(char.IsWhiteSpace) ? '"' + argument + '"' : argument;
        }));
    /// <summary>
    /// Checks one install command with spaces and Cyrillic text in both the package path and the
    /// property value.
    /// </summary>
    public static bool SelfTest()
        => Format(new[] { "/i", @"C:\Тест папка\app.msi", @"INSTALLFOLDER=C:\Тест папка\Программа", "/qn" })
           == @"/i ""C:\Тест папка\app.msi"" INSTALLFOLDER=""C:\Тест папка\Программа"" /qn";
}
