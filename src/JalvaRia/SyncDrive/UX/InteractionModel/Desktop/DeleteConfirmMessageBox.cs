using System.Drawing;
using System.Windows.Forms;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// A different account signed in on this machine: asks whether the previous account's files
    /// on the drive may be deleted.
    /// </summary>
    public class DeleteConfirmMessageBox : Form
    {
        public DeleteConfirmMessageBox()
        {
            Text = LocalisedStringTable.DeleteConfirmMessageBoxTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 170);

            Label message = new Label { Text = LocalisedStringTable.EnteredDifferentAccount + "\n\n" + LocalisedStringTable.TextBoxIfYouContinue };
            message.SetBounds(10, 10, 340, 80);
            CheckBox agree = new CheckBox { Text = LocalisedStringTable.ContinueNewAccountCheckBox };
            agree.SetBounds(10, 95, 340, 24);
            Button confirm = new Button { Text = LocalisedStringTable.ConfirmBtn, Enabled = false, DialogResult = DialogResult.OK };
            confirm.SetBounds(180, 130, 80, 25);
            Button cancel = new Button { Text = LocalisedStringTable.CancelBtn, DialogResult = DialogResult.Cancel };
            cancel.SetBounds(270, 130, 80, 25);
            agree.CheckedChanged += (s, e) => confirm.Enabled = agree.Checked;
            confirm.Click += (s, e) => DeleteConfirm = true;
            Controls.AddRange(new Control[] { message, agree, confirm, cancel });
            CancelButton = cancel;
        }

        public bool DeleteConfirm { get; private set; }
    }
}
