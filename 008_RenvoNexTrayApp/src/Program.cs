using System;
using System.Windows.Forms;

namespace RenvoNexTrayApp;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The main form stays hidden, so the loop runs without it: under Mono, Application.Run(form)
        // with a form that never becomes visible stops pumping messages, and its timer never ticks.
        // Exit ends the loop, and the form is disposed with its tray icon.
        using (new MainForm())
        {
            Application.Run();
        }
    }
}
