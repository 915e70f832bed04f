// Stand-in for the game Bit City's Windows Player (BitCity.exe): a window that shows the game started.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Program {
    static void Main() {
        string version = File.Exists("BitCity.pck") ? File.ReadAllText("BitCity.pck") : "?";
        Form window = new Form { Text = "Bit City", ClientSize = new Size(480, 160) };
        window.Controls.Add(new Label {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Bit City " + version + " started."
        });
        Application.Run(window);
    }
}
