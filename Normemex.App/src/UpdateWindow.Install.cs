using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Normemex.Core;

namespace Normemex.App;

public sealed partial class UpdateWindow
{
    /// <summary>
    /// Downloads the installer, which the Updater verifies against the feed's checksum, runs it
    /// as administrator and quits so it can replace the program.
    /// </summary>
    async Task InstallAsync()
    {
        _install.IsEnabled = _later.IsEnabled = _skip.IsEnabled = false;
        try
        {
            var progress = new Progress<double>(p => _status.Text = $"Downloading… {(int)(p * 100)}%");
            var installer = await Updater.DownloadAsync(_info, progress, _cancel.Token);
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Verb = "runas" });
            App.Current.Quit();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                    or OperationCanceledException or Win32Exception)
        {
            // Win32Exception is also what a declined administrator prompt gives.
            _status.Text = "Couldn't install the update: " + e.Message;
            _install.IsEnabled = _later.IsEnabled = _skip.IsEnabled = true;
        }
    }
}
