/*
 * Stand-in for the privacy overlay program (stubs/). The sender starts it on PRIVACY_ON with
 * "--token <hex> --parent-pid <pid>" and kills it on PRIVACY_OFF. A console exe that prints its
 * arguments (and shows them in its window, as the sender's CreateNoWindow hides the console), covers
 * the primary screen with a plain black topmost window and ends when its parent process ends.
 */
using System.Diagnostics;

namespace PrivacyOverlayStub;

/// <summary>Entry point of the stand-in overlay.</summary>
static class Program
{
    /// <summary>Prints the arguments, shows the window and watches the parent.</summary>
    [STAThread]
    static void Main(string[] args)
    {
        Console.WriteLine("EvsarixPrivacyOverlay args: " + string.Join(' ', args));
        int i = Array.IndexOf(args, "--parent-pid");
        Process? parent = null;
        try { if (i >= 0 && i + 1 < args.Length) parent = Process.GetProcessById(int.Parse(args[i + 1])); }
        catch (Exception ex) { Console.WriteLine("Parent not found: " + ex.Message); return; }

        var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = Screen.PrimaryScreen!.Bounds, BackColor = Color.Black, TopMost = true, ShowInTaskbar = false,
            Text = "Privacy overlay (stand-in)",
        };
        form.Controls.Add(new Label
        {
            Text = "Privacy mode (stand-in overlay)\n" + string.Join(' ', args), ForeColor = Color.Gray, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Control.DefaultFont.FontFamily, 20f),
        });
        // Exits with the sender: once the window exists, a pool thread waits for the parent and closes it.
        if (parent != null)
            form.Shown += (_, _) => Task.Run(() => { parent.WaitForExit(); Console.WriteLine("Parent ended"); form.BeginInvoke(form.Close); });
        Application.Run(form);
    }
}
