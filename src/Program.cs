/*
 * Launches a desktop to-do app by hosting a PowerShell script embedded in the executable. Main
 * sets the process's taskbar identity and extracts the embedded XAML, themes, icon and license
 * into a per-version folder under local app data. It then builds the script text by splicing the
 * tracking script into the main script and runs it synchronously in a single-threaded-apartment
 * runspace. The folder path reaches the script through the DAIBAN_APP_ROOT environment variable.
 * Startup failures are appended to host.log under roaming app data, shown in a native message box,
 * and return exit code 1.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class Program
{
    /// <summary>
    /// Names the extraction folder, so each version writes its own copy and folders from other
    /// versions are left in place.
    /// </summary>
    private const string ProductVersion = "1.3.2";
    private const string AppUserModelId = "DaiBan.Todo.Desktop";

    private static string LoadApplicationScript()
    {
        string script = ReadResourceText("DaiBan.App.ps1");
        // This exact dot-source text must appear in the app script. Replace swaps every occurrence
        // for the tracking script's content, so no Tracking.ps1 is needed on disk; if the text is
        // absent, the throw reaches Main's outer handler.
        const string trackingImport = ". (Join-Path $script:AppRoot 'Tracking.ps1')";
        if (!script.Contains(trackingImport))
        {
            throw new InvalidOperationException("Tracking module insertion point missing.");
        }
        return script.Replace(trackingImport, ReadResourceText("DaiBan.Tracking.ps1"));
    }

    [STAThread]
    private static int Main()
    {
        try
        {
            try
            {
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
            catch
            {
                // Taskbar identity is a UI enhancement and must not block startup.
            }
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // For example, this gives %LOCALAPPDATA%\DaiBan\host\1.3.2.
            string root = Path.Combine(localAppData, "DaiBan", "host", ProductVersion);
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "themes"));

            // FileMode.Create overwrites these files on every launch, so local edits to them are
            // lost. FileShare.None makes this throw if another process holds a file open.
            ExtractResource("DaiBan.ui.xaml", Path.Combine(root, "ui.xaml"));
            ExtractResource("DaiBan.theme.light.xaml", Path.Combine(root, "themes", "light.xaml"));
            ExtractResource("DaiBan.theme.dark.xaml", Path.Combine(root, "themes", "dark.xaml"));
            ExtractResource("DaiBan.app.ico", Path.Combine(root, "app.ico"));
            ExtractResource("DaiBan.LICENSE", Path.Combine(root, "LICENSE"));

            string appScript = LoadApplicationScript();
            // Set before the in-process runspace is created so the script can locate the extracted
            // files.
            Environment.SetEnvironmentVariable("DAIBAN_APP_ROOT", root);
            // Makes the executable's folder the working directory, whatever directory the app was
            // launched from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                // The apartment state has to be set before Open.
                runspace.ApartmentState = ApartmentState.STA;
                runspace.Open();
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddScript(appScript);

                    try
                    {
                        // Blocks until the script returns, so the process lives as long as the
                        // script runs; terminating script errors surface here as exceptions.
                        powerShell.Invoke();
                    }
                    catch (Exception ex)
                    {
                        WriteHostLog(ex);
                        ShowError("待办启动失败。\r\n\r\n" + ex.Message);
                        return 1;
                    }

                    // Non-terminating errors are only logged, and the exit code stays 0.
                    if (powerShell.Streams.Error.Count > 0)
                    {
                        StringBuilder errors = new StringBuilder();
                        foreach (ErrorRecord record in powerShell.Streams.Error)
                        {
                            errors.AppendLine(record.ToString());
                        }
                        WriteHostLog(errors.ToString());
                    }
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            WriteHostLog(ex);
            ShowError("待办启动失败。\r\n\r\n" + ex.Message);
            return 1;
        }
    }

    private static void ExtractResource(string resourceName, string destination)
    {
        using (Stream input = OpenResource(resourceName))
        using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            input.CopyTo(output);
        }
    }

    private static string ReadResourceText(string resourceName)
    {
        using (Stream input = OpenResource(resourceName))
        using (StreamReader reader = new StreamReader(input, Encoding.UTF8, true))
        {
            return reader.ReadToEnd();
        }
    }

    private static Stream OpenResource(string resourceName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            throw new InvalidOperationException("Missing embedded resource: " + resourceName);
        }
        return stream;
    }

    private static void WriteHostLog(Exception ex)
    {
        WriteHostLog(ex == null ? "Unknown error." : ex.ToString());
    }

    private static void WriteHostLog(string message)
    {
        // Logging failures are swallowed so that reporting an error can never throw a second
        // exception.
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string logRoot = Path.Combine(appData, "DaiBan");
            Directory.CreateDirectory(logRoot);
            string path = Path.Combine(logRoot, "host.log");
            File.AppendAllText(path, "[" + DateTime.Now.ToString("s") + "] " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void ShowError(string message)
    {
        try
        {
            // 0x10 requests the error icon, and a zero owner means the box has no parent window.
            NativeMessageBox(IntPtr.Zero, message, "待办", 0x00000010);
        }
        catch
        {
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int NativeMessageBox(IntPtr owner, string text, string caption, uint type);

    /// <summary>
    /// An explicit AppUserModelID groups the app's windows under that identity on the taskbar.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
