/*
 * Shows a fixed-size form with four HPButton controls side by side, in their normal, red, link and
 * disabled looks. Their captions are looked up through Localization, which is first initialized
 * from the optional language and country arguments. Once the form is shown, WindowForeground is
 * asked twice to bring it to the front, and both results are printed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelvoNia.Controls;
using SelvoNia.Utils;

namespace ButtonExample
{
    /// <summary>
    /// ButtonExample.exe [language] [country]: the four HPButton looks with captions in that
    /// language, raised to the foreground.
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Localization must be initialized before NewButton looks up any caption. A missing
            // argument is passed as an empty string.
            Localization.Instance.Initialize(args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "");
            Form form = new Form();
            form.Text = "HPButton";
            form.ClientSize = new Size(440, 60);
            form.Controls.Add(NewButton("Scan", 0, false, false, true));
            form.Controls.Add(NewButton("Cancel", 1, true, false, true));
            form.Controls.Add(NewButton("Help", 2, false, true, true));
            form.Controls.Add(NewButton("Done", 3, false, false, false));
            Localization.Instance.SetRTLMode(form);
            // Shown fires after the window is first displayed, so the form has a window when
            // BringToFront is called.
            form.Shown += (sender, e) =>
            {
                bool first = WindowForeground.BringToFront(form);
                Console.WriteLine("BringToFront: " + first + ", then " + WindowForeground.BringToFront(form));
            };
            Application.Run(form);
        }

        private static HPButton NewButton(string key, int index, bool red, bool link, bool enabled)
        {
            HPButton button = new HPButton();
            button.Text = Localization.Instance.GetTranslationFromKey(key);
            // Each button is 95 wide with a 10-pixel gap. Index 3 gives x = 10 + 3 * 105 = 325, so
            // the button ends at 420, inside the 440-wide client area.
            button.SetBounds(10 + index * 105, 15, 95, 30);
            button.Enabled = enabled;
            button.IsRedButton = red;
            button.IsLinkButton = link;
            return button;
        }
    }
}
