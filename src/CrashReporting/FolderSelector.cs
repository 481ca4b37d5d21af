using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using AppResources;

namespace CrashReporting;

// Scelta della cartella di un kit fra le radici candidate e stima rapida del
// numero di immagini che contengono.

internal static class FolderSelector
{
    // Soglia di immagini per stimare, in modo rapido, se una cartella è un kit
    // con pochi file o il pacchetto foto di tutto l'evento.
    internal const int TETTO = 200;

    // Radice candidata mostrata nella finestra di scelta.
    internal sealed record FolderEntry(string Radice, string Etichetta, int Foto, bool HaDcim);

    // Finestra di scelta (modale) fra le radici candidate a diventare "la cartella
    // di questo kit". Restituisce null se l'utente annulla. La finestra si dimensiona
    // da sola in altezza, così avvisi lunghi o più candidati non vengono tagliati.
    internal static string? ShowFolderDialog(Window parent, List<FolderEntry> candidati,
        bool conHint = false)
    {
        // Stays null unless a candidate button sets it, so Cancel or closing the window from the
        // title bar both return null.
        string? scelto = null;
        var win = new Window
        {
            Title = Strings.G(),
            SizeToContent = SizeToContent.Height,
            Width = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = parent,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(0x13, 0x16, 0x1C)),
            WindowStyle = WindowStyle.SingleBorderWindow
        };

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock
        {
            Text = conHint ? Strings.cW() : Strings.cv(),
            FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xF6)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = conHint ? Strings.cX() : Strings.cw(),
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA8, 0xB8)),
            Margin = new Thickness(0, 0, 0, 16)
        });

        foreach (var c in candidati)
        {
            // Copied per iteration so each button's click handler captures its own root rather
            // than a shared loop variable.
            string radice = c.Radice;
            var riga = new Button
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(14, 12, 14, 12),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x21, 0x29)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xF6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2C, 0x33, 0x3D)),
                BorderThickness = new Thickness(1)
            };
            var riga_c = new StackPanel();
            riga_c.Children.Add(new TextBlock
            {
                Text = radice.TrimEnd('\\') +
                    (c.Etichetta.Length > 0 ? Strings.cx() + c.Etichetta : Strings.h()),
                FontSize = 15, FontWeight = FontWeights.Bold
            });
            // In hint mode only DCIM presence is shown. Otherwise the DCIM note is followed by the
            // photo count or the text for over the cap or for zero photos.
            riga_c.Children.Add(new TextBlock
            {
                Text = conHint
                    ? (c.HaDcim ? Strings.Da() : Strings.DA())
                    : (c.HaDcim ? Strings.cY() : Strings.h()) +
                    (c.Foto > TETTO ? Strings.cz() : c.Foto > 0 ? c.Foto + Strings.cZ() : Strings.cy()),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA8, 0xB8)),
                Margin = new Thickness(0, 3, 0, 0)
            });
            riga.Content = riga_c;
            // Closing here ends ShowDialog, which then returns the root chosen.
            riga.Click += (_, _) => { scelto = radice; win.Close(); };
            panel.Children.Add(riga);
        }

        var annulla = new Button
        {
            Content = Strings.DB(),
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        annulla.Click += (_, _) => win.Close();
        panel.Children.Add(annulla);

        win.Content = panel;
        // Modal: blocks until one of the buttons or the window frame closes the dialog.
        win.ShowDialog();
        return scelto;
    }

    // Conteggio rapido (tetto di sicurezza) delle immagini nel kit di una cartella,
    // iterando una sottocartella per volta. Serve a capire se la cartella è un kit
    // con pochi file o il pacchetto delle foto di tutto l'evento.
    internal static int CountPhotosInTree(string dir)
    {
        // Files directly in the folder are counted first. Only the remaining budget is then passed
        // down, so the total never goes past TETTO.
        int totale = ContaImmaginiSottotetto(dir, TETTO);
        if (totale >= TETTO) return totale;
        try
        {
            // Only two levels below the folder are visited, which keeps the estimate quick on
            // large trees. Deeper images are not counted.
            foreach (var sotto in Directory.EnumerateDirectories(dir))
            {
                // Example: 150 images at the top level leave 50 for this subfolder, and reaching
                // them returns 200 at once.
                totale += ContaImmaginiSottotetto(sotto, TETTO - totale);
                if (totale >= TETTO) return totale;
                // A subfolder that cannot be listed is skipped without losing the count gathered
                // so far.
                try
                {
                    foreach (var nipote in Directory.EnumerateDirectories(sotto))
                    {
                        totale += ContaImmaginiSottotetto(nipote, TETTO - totale);
                        if (totale >= TETTO) return totale;
                    }
                }
                catch { }
            }
        }
        catch { }
        return totale;
    }

    // Conta le immagini direttamente contenute in una cartella, fermandosi al tetto.
    private static int ContaImmaginiSottotetto(string dir, int tetto)
    {
        // A used-up budget returns 0 without touching the disk.
        if (tetto <= 0) return 0;
        int conta = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                // The extension check is case-insensitive, so upper-case names count the same as
                // lower-case ones.
                if (file.EndsWith(Strings.BL(), StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(Strings.ck(), StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(Strings.aT(), StringComparison.OrdinalIgnoreCase))
                {
                    // Stops on reaching the cap, so the result is between 0 and tetto.
                    if (++conta >= tetto) return conta;
                }
            }
        }
        catch { }
        // An unreadable folder counts whatever was found before the failure, possibly 0.
        return conta;
    }
}
