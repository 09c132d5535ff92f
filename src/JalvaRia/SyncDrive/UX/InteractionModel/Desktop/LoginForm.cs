using System;
using System.Drawing;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Asks for the user name and password and signs in through AuthManager; stays open with a
    /// message until the sign-in succeeds or the user cancels.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly TextBox _userName = new TextBox();
        private readonly TextBox _password = new TextBox();
        private readonly Label _status = new Label();
        private readonly Button _login = new Button();
        private readonly Button _cancel = new Button();

        public LoginForm(string userName)
        {
            Text = LocalisedStringTable.LoginTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 170);

            AddLabel(LocalisedStringTable.UserNameLabel, 15);
            _userName.SetBounds(120, 12, 185, 20);
            _userName.Text = userName ?? "";
            AddLabel(LocalisedStringTable.PasswordLabel, 45);
            _password.SetBounds(120, 42, 185, 20);
            _password.UseSystemPasswordChar = true;
            _status.SetBounds(10, 75, 300, 40);
            _login.Text = LocalisedStringTable.LoginButton;
            _login.SetBounds(140, 130, 80, 25);
            _login.Click += OnLoginClick;
            _cancel.Text = LocalisedStringTable.CancelLoginButton;
            _cancel.SetBounds(225, 130, 80, 25);
            _cancel.Click += (s, e) => { LoginResult = LoginStates.Canceled; Close(); };
            Controls.AddRange(new Control[] { _userName, _password, _status, _login, _cancel });
            AcceptButton = _login;
            CancelButton = _cancel;

            LoginResult = LoginStates.Canceled;
            Username = userName;
        }

        public LoginStates LoginResult { get; set; }
        public string Username { get; private set; }

        public bool Cancelled
        {
            get { return LoginResult == LoginStates.Canceled; }
        }

        public bool IsLoggedIn
        {
            get { return LoginResult == LoginStates.LoginOnline; }
        }

        public void setStatusText(string text)
        {
            _status.Text = text;
        }

        /// <summary>
        /// The connection settings were changed while the form was open.
        /// </summary>
        public void OnSettingsChangedAtLogin()
        {
            setStatusText(LocalisedStringTable.SettingsChangedAtLoginWarning);
        }

        private void AddLabel(string text, int top)
        {
            Controls.Add(new Label { Text = text, Left = 10, Top = top, Width = 105 });
        }

        private void OnLoginClick(object sender, EventArgs e)
        {
            Username = _userName.Text.Trim();
            setStatusText(LocalisedStringTable.msgAuthenticating);
            Refresh();
            LoginStates state = ApplicationDirector.AuthManager.Authenticate(Username, _password.Text);
            switch (state)
            {
                case LoginStates.Authenticated:
                case LoginStates.MismatchedLCIDs:
                    LoginResult = state;
                    Close();
                    return;
                case LoginStates.Suspended:
                    setStatusText(LocalisedStringTable.msgSuspendedAccount);
                    break;
                case LoginStates.ProxyAuthRequired:
                    setStatusText(LocalisedStringTable.ProxyAuthFailure);
                    break;
                case LoginStates.ConnectionProblem:
                case LoginStates.ServerError:
                    setStatusText(LocalisedStringTable.ErrorConnectAuthServer);
                    break;
                default:
                    setStatusText(LocalisedStringTable.msgIncorrectUsernamePassword);
                    break;
            }
            _password.Clear();
            _password.Focus();
        }
    }
}
