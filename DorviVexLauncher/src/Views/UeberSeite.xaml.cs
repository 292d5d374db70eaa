using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>Fassung des Launchers und des Clients, und wo das Protokoll liegt.</summary>
public partial class UeberSeite : UserControl
{
    public UeberSeite()
    {
        InitializeComponent();
        TxtFassung.Text = Sprache.T("Fassung {0}", LauncherUpdater.AktuelleFassung)
            + (LauncherUpdater.ImTest ? " · " + Sprache.T("Testfassung") : "")
            + " · JalbeRo " + JalbeRo.Updater.CurrentVersion;
        TxtProtokoll.Text = Sprache.T("Protokoll:") + " " + Protokoll.Datei;
    }
}
