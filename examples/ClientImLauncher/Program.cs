// Startet das Hauptfenster des Clients so, wie der Launcher es tut, nur ohne dessen WPF-Hülle:
// Hosting.ImLauncher setzen, Visual Styles, dann MainForm.
using System;
using System.Windows.Forms;
using JalbeRo;

static class Program
{
    [STAThread]
    static void Main()
    {
        Hosting.ImLauncher = true;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
