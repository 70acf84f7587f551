using System.Drawing;
using System.Windows.Forms;

namespace Plugin.Clover.FrontEnd
{
    /// <summary>
    /// A message and OK, over the till. widthDivisor and heightDivisor: the dialog takes that part of the screen's width and height.
    /// </summary>
    public class CheckConnectMessageBoxForm : Form
    {
        protected readonly Button button = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 40 };

        public CheckConnectMessageBoxForm(string message, int widthDivisor, int heightDivisor)
        {
            Text = "Clover";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            TopMost = true;
            // A divisor of 0 throws. On a 1920x1080 screen, divisors 4 and 3 give a 480x360
            // dialog.
            Size = new Size(Screen.PrimaryScreen.Bounds.Width / widthDivisor, Screen.PrimaryScreen.Bounds.Height / heightDivisor);
            // The Fill label is added before the bottom button, so the button is docked first and
            // keeps its 40 pixels while the label takes the rest.
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(button);
        }
    }
}
