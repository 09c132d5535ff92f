using System.Drawing;
using System.Windows.Forms;
using Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace SyncDrive
{
    /// <summary>
    /// Offers an application update: OK downloads and installs it; Cancel skips a voluntary
    /// update and declines (and so exits on) a mandatory one.
    /// </summary>
    public class UpdateAvailableForm : Form
    {
        public UpdateAvailableForm(ref ApplicationUpdateData updateData)
        {
            bool mandatory = updateData.Type == UpdateType.Mandatory;
            Text = string.Format(LocalisedStringTable.UpdateMessageTitle, Application.ProductName);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 150);

            Label message = new Label
            {
                Text = (mandatory ? LocalisedStringTable.MandatoryUpdate : LocalisedStringTable.VoluntaryUpdate)
                    + "\n\n" + LocalisedStringTable.label1 + " " + updateData.Version
            };
            message.SetBounds(10, 10, 380, 90);
            Button install = new Button { Text = LocalisedStringTable.UpdateAvailableButton1, DialogResult = DialogResult.OK };
            install.SetBounds(140, 110, 120, 28);
            Button decline = new Button
            {
                Text = mandatory ? LocalisedStringTable.toolStripMenuExit : LocalisedStringTable.UpdateAvailableButton2,
                DialogResult = DialogResult.Cancel
            };
            decline.SetBounds(270, 110, 120, 28);
            Controls.AddRange(new Control[] { message, install, decline });
            AcceptButton = install;
            CancelButton = decline;
        }
    }
}
