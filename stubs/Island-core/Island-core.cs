// Stand-in for Island-core.exe, Island's core application, which is not part of this project:
// one empty main window titled "Island"; the program ends when it is closed.
using System;
using System.Diagnostics;
using System.Windows.Forms;

internal class IslandCore {
    [STAThread]
    private static void Main() {
        Console.WriteLine("Island-core stand-in: pid " + Process.GetCurrentProcess().Id + ", working folder " + Environment.CurrentDirectory);
        Application.Run(new Form { Text = "Island" });
    }
}
