/*
 * Tests the setup's msiexec command-line formatter and the files built into its assembly. The
 * first two tests pass argument arrays to MsiArguments.Format: they check the exact strings for
 * install, repair and uninstall, and check that bad input throws. The last test reads the compiled
 * resource bundle and checks the expected entries exist.
 */
using System;
using System.Collections;
using System.IO;
using System.Resources;
using Xunit;

namespace DataScanSetup.Tests;

public class SetupTests
{
    // The three command lines that MainWindow.NextClick hands to msiexec.
    [Fact]
    public void MsiCommandLinesAreQuotedAsMsiexecReadsThem()
    {
        // A space and non-ASCII letters in these paths make Format wrap them in double quotes,
        // while switches such as /qn stay bare.
        string msi = @"C:\Users\Иван Петров\AppData\Local\Temp\EldaZo-DataScan-Setup\0a1b\app.msi";
        string log = @"C:\Users\Иван Петров\AppData\Local\Temp\EldaZo-DataScan-Setup\0a1b\msi.log";
        // In the expected string the INSTALLFOLDER value loses its trailing backslash, and only
        // the part after the equals sign is quoted.
        Assert.Equal(@"/i ""C:\Users\Иван Петров\AppData\Local\Temp\EldaZo-DataScan-Setup\0a1b\app.msi"" /qn /norestart "
            + @"INSTALLFOLDER=""D:\Программы\ДатаСкан"" /l*v ""C:\Users\Иван Петров\AppData\Local\Temp\EldaZo-DataScan-Setup\0a1b\msi.log""",
            MsiArguments.Format(new[] { "/i", msi, "/qn", "/norestart", @"INSTALLFOLDER=D:\Программы\ДатаСкан\", "/l*v", log }));
        // A path without spaces, like C:\Temp\msi.log, is left unquoted.
        Assert.Equal(@"/fvamus ""C:\Users\Иван Петров\AppData\Local\Temp\EldaZo-DataScan-Setup\0a1b\app.msi"" /qn /norestart /l*v C:\Temp\msi.log",
            MsiArguments.Format(new[] { "/fvamus", msi, "/qn", "/norestart", "/l*v", @"C:\Temp\msi.log" }));
        Assert.Equal(@"/x {3EB58EFC-EB3B-47DF-A501-CF3A955400CA} /qn /norestart /l*v C:\Temp\msi.log",
            MsiArguments.Format(new[] { "/x", "{3EB58EFC-EB3B-47DF-A501-CF3A955400CA}", "/qn", "/norestart", "/l*v", @"C:\Temp\msi.log" }));
        Assert.True(MsiArguments.SelfTest());
    }

    [Fact]
    public void MsiArgumentsRefuseQuotesAndLineBreaks()
    {
        // A double quote or a CR/LF inside an argument makes Format throw instead of returning a
        // string.
        Assert.Throws<ArgumentException>(() => MsiArguments.Format(new[] { "/i", @"C:\a""b\app.msi" }));
        Assert.Throws<ArgumentException>(() => MsiArguments.Format(new[] { "INSTALLFOLDER=C:\\a\r\nb" }));
    }

    // What --verify-package and the wizard open as pack://application:,,,/Resources/NAME.
    [Fact]
    public void BuildEmbedsTheSetupResources()
    {
        // WPF builds files marked as Resource into the assembly's "<assembly>.g.resources" entry,
        // and its keys are lowercased relative paths.
        using var stream = typeof(MsiArguments).Assembly.GetManifestResourceStream("DataScanSetup.g.resources")!;
        var found = new Hashtable();
        foreach (DictionaryEntry entry in new ResourceReader(stream)) found[entry.Key] = entry.Value;
        foreach (var name in new[] { "resources/app.msi", "resources/webview2setup.exe", "resources/conditions.ru.txt", "resources/app.ico" })
            Assert.True(found.ContainsKey(name), name);
        // The reader returns each embedded file as a Stream, so the cast is needed before reading
        // the text.
        using var reader = new StreamReader((Stream)found["resources/conditions.ru.txt"]!);
        Assert.NotEmpty(reader.ReadToEnd().Trim());
    }
}
