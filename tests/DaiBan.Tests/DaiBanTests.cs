using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using Xunit;

public class DaiBanTests
{
    private static string NewTempFolder()
    {
        // .NET gives an empty path for a special folder that does not exist, so it is created.
        return Directory.CreateTempSubdirectory("daiban-").FullName;
    }

    [Fact]
    public void StartExtractsFilesRunsPastTrackingAndLogsTheWpfLoad()
    {
        string data = NewTempFolder();
        string config = NewTempFolder();
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DaiBan.dll"));
        start.Environment["XDG_DATA_HOME"] = data;
        start.Environment["XDG_CONFIG_HOME"] = config;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
        }

        string root = Path.Combine(data, "DaiBan", "host", "1.3.2");
        foreach (string file in new[] { "ui.xaml", "themes/light.xaml", "themes/dark.xaml", "app.ico", "LICENSE" })
        {
            Assert.True(File.Exists(Path.Combine(root, file)), file);
        }
        // WPF is absent here, so a log that names it shows the script got past the tracking code.
        Assert.Contains("PresentationFramework", File.ReadAllText(Path.Combine(config, "DaiBan", "host.log")));
    }

    [Fact]
    public void StoreAddsSwitchesRemovesAndKeepsTodos()
    {
        string path = Path.Combine(NewTempFolder(), "todos.json");
        RunTracking(path, "Import-Todo; Add-TodoItem ' 买菜 '; Add-TodoItem '   '; Add-TodoItem '写信'; Add-TodoItem '读书'; "
            + "Switch-TodoItem 1; Remove-TodoItem 0; Switch-TodoItem -1; Remove-TodoItem -1");

        Collection<PSObject> todos = RunTracking(path, "Import-Todo; $script:Todos");
        Assert.Equal(2, todos.Count);
        Assert.Equal("写信", todos[0].Properties["Text"].Value);
        Assert.Equal(true, todos[0].Properties["Done"].Value);
        Assert.Equal("读书", todos[1].Properties["Text"].Value);
        Assert.Equal(false, todos[1].Properties["Done"].Value);
    }

    /// <summary>
    /// Runs the embedded tracking script with its file pointed at <paramref name="path"/>, in a fresh
    /// PowerShell that stops on any error as App.ps1 does.
    /// </summary>
    private static Collection<PSObject> RunTracking(string path, string commands)
    {
        string tracking;
        using (Stream input = Assembly.Load("DaiBan").GetManifestResourceStream("DaiBan.Tracking.ps1"))
        using (StreamReader reader = new StreamReader(input))
        {
            tracking = reader.ReadToEnd();
        }
        using (PowerShell powerShell = PowerShell.Create())
        {
            powerShell.AddScript("$ErrorActionPreference = 'Stop'\n" + tracking + "\n$script:TodoPath = '" + path + "'\n" + commands);
            return powerShell.Invoke();
        }
    }
}
