using System.Drawing;
using System.Windows.Forms;
using Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace SyncDrive
{
    /// <summary>
    /// Offers an application update: OK downloads and installs it; a voluntary update can be
    /// skipped, a mandatory one only declined.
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
            ClientSize = new Size(380, 150);

            Label message = new Label { Text = (mandatory ? LocalisedStringTable.MandatoryUpdate : LocalisedStringTable.VoluntaryUpdate) + " " + updateData.Version };
            message.SetBounds(10, 10, 360, 90);
            Button install = new Button { Text = LocalisedStringTable.UpdateAvailableButton1, DialogResult = DialogResult.OK };
            install.SetBounds(180, 110, 90, 28);
            Button later = new Button { Text = LocalisedStringTable.UpdateAvailableButton2, DialogResult = DialogResult.Cancel };
            later.SetBounds(280, 110, 90, 28);
            Controls.AddRange(new Control[] { message, install, later });
            AcceptButton = install;
            CancelButton = later;
        }
    }
}
