/*
 * Stand-in for the manual licence-entry dialogs of the maker's licensing client, which is not
 * available: plain forms that take a licence key but activate nothing, since no licence server
 * can be reached.
 */
using System.Windows.Forms;

namespace Iris.Licensing.OnPremise
{
    public class LicensingForm : Form
    {
        public LicensingForm(string teLicencePath, string licencePath)
        {
            Text = "Licence activation";
            Width = 420;
            Height = 150;
            StartPosition = FormStartPosition.CenterParent;
            TextBox keyBox = new TextBox { Left = 10, Top = 10, Width = 380 };
            Button activate = new Button { Text = "Activate", Left = 230, Top = 45, Width = 75 };
            Button cancel = new Button { Text = "Cancel", Left = 315, Top = 45, Width = 75, DialogResult = DialogResult.Cancel };
            activate.Click += (sender, e) => MessageBox.Show(this, "No licence server is available, so the licence cannot be activated.", Text);
            Controls.AddRange(new Control[] { keyBox, activate, cancel });
            CancelButton = cancel;
        }
    }

    public class FActivateDrummohr : LicensingForm
    {
        public FActivateDrummohr()
            : base(string.Empty, string.Empty)
        {
        }

        public void ShowActivateForm(string licencePath)
        {
            ShowDialog();
        }
    }
}
