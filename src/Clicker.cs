using System.Windows.Forms;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Presses the focused quick-payment button of the POS screen for the cashier (the
    /// auto_click_enable setting), the way the keyboard would.
    /// </summary>
    public class Clicker
    {
        public void QuickPayment()
        {
            SendKeys.SendWait("{ENTER}");
        }
    }
}
