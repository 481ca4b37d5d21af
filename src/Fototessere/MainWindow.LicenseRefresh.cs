/*
 * Both async void methods await the license check, and refresh then reloads credits; any exception
 * is caught and discarded.
 */
using System.Windows;
namespace Fototessere;

public partial class MainWindow : Window
{
    private async void InitializeAsync()
    {
        try
        {
            await ControllaLicenzaAttivaAsync();
        }
        catch { }
    }

    private async void RefreshAsync()
    {
        try
        {
            await ControllaLicenzaAttivaAsync();
            // Runs only if the license check completed without throwing.
            await RefreshCreditsAsync();
        }
        catch { }
    }
}
