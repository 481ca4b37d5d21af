using System.Windows;
namespace Fototessere;

public partial class MainWindow : Window
{
    private async void InitializeAsync()
    {
        try
        {
            await j();
        }
        catch { }
    }

    private async void RefreshAsync()
    {
        try
        {
            await j();
            await k();
        }
        catch { }
    }
}
