using System;
using System.Windows.Forms;
using TCPOS.FrontEnd.BusinessLogic;

namespace Plugin.Clover.FrontEnd
{
    /// <summary>
    /// The message and Cancel (DialogResult.Cancel) while the terminal works; DialogResult.No when time_out seconds pass,
    /// DialogResult.OK on CloseDialog. CloseDialog and ChangeCancelButtonStatus may come from any thread, at any time:
    /// they only raise a flag that the form's own timer carries out.
    /// </summary>
    public class WaittingForm : CheckConnectMessageBoxForm
    {
        /// <summary>
        /// A Windows Forms timer ticks on the form's own thread, so the flags are acted on there,
        /// at most about 100 ms after they are raised.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };
        /// <summary>
        /// Volatile because other threads write these flags and the timer reads them.
        /// </summary>
        private volatile bool closeRequested, paying;
        private DateTime deadline;

        public WaittingForm(BLogic BL, int time_out, string message, int widthDivisor, int heightDivisor) : base(message, widthDivisor, heightDivisor)
        {
            button.Text = "Cancel";
            button.DialogResult = DialogResult.Cancel;
            CancelButton = button;
            // The countdown starts when the form is shown, not when it is built.
            Shown += (s, e) => { deadline = DateTime.Now.AddSeconds(time_out); timer.Start(); };
            FormClosed += (s, e) => timer.Stop();
            timer.Tick += (s, e) =>
            {
                if (paying) button.Text = "Cancel Payment";
                // If a close request and the deadline fall in the same tick, the close request
                // wins and gives OK.
                if (closeRequested) DialogResult = DialogResult.OK;
                else if (DateTime.Now >= deadline) DialogResult = DialogResult.No;
            };
        }

        public void ChangeCancelButtonStatus() { paying = true; }

        public void CloseDialog() { closeRequested = true; }
    }
}
