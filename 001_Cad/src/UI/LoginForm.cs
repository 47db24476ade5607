/*
 * Shows a modal login dialog that collects a username and password and passes them to
 * Client.LoginAsync. On success it sets DialogResult to OK and closes. Any failure keeps the
 * dialog open and shows the reason in a red label; demo and device refusals also open a message
 * box. The Login button is disabled while a request is in progress, so only one login attempt runs
 * at a time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Stores the client passed to the constructor, so the caller can reach it again after the
        /// dialog closes.
        /// </summary>
        public ApiClient Client { get; }

        private readonly TextBox _usernameBox = new TextBox();
        private readonly TextBox _passwordBox = new TextBox();
        private readonly Label _errorLabel = new Label();
        private readonly Button _loginButton = new Button();

        public LoginForm(ApiClient client)
        {
            Client = client;
            BuildUi();
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "Вход в PDM";
            Width = 340;
            Height = 250;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            DialogOwner.Attach(this);

            var usernameLabel = new Label { Text = "Логин:", Left = 20, Top = 20, Width = 100 };
            _usernameBox.Left = 20; _usernameBox.Top = 45; _usernameBox.Width = 280;

            var passwordLabel = new Label { Text = "Пароль:", Left = 20, Top = 75, Width = 100 };
            _passwordBox.Left = 20; _passwordBox.Top = 100; _passwordBox.Width = 280;
            _passwordBox.UseSystemPasswordChar = true;

            _errorLabel.Left = 20; _errorLabel.Top = 130; _errorLabel.Width = 280; _errorLabel.Height = 30;
            _errorLabel.ForeColor = Color.Red;

            _loginButton.Text = "Войти";
            _loginButton.Left = 20; _loginButton.Top = 165; _loginButton.Width = 100;
            // The handler is an async void lambda. OnLoginClickAsync catches every exception type
            // itself, so nothing escapes this handler.
            _loginButton.Click += async (s, e) => await OnLoginClickAsync();

            Controls.AddRange(new Control[]
            {
                usernameLabel, _usernameBox, passwordLabel, _passwordBox, _errorLabel,
                _loginButton
            });
            // Pressing Enter in either text box triggers the same login as clicking the button.
            AcceptButton = _loginButton;
        }

        /// <summary>
        /// A 403 counts as a demo or device refusal only with one of these three codes. A 403 with
        /// any other code goes to the general ApiException branch instead.
        /// </summary>
        private static bool IsDemoDeviceRefusal(ApiException ex) =>
            ex.StatusCode == 403 &&
            (ex.Code == "demo_device_used"
             || ex.Code == "device_unknown"
             || ex.Code == "addin_update_required");

        private async System.Threading.Tasks.Task OnLoginClickAsync()
        {
            _errorLabel.Text = "";
            // The finally block turns the button back on after every outcome, including success,
            // where the form has already been closed.
            _loginButton.Enabled = false;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following lines need
                // because they touch form controls. Only the username is trimmed; the password is
                // sent exactly as typed.
                await Client.LoginAsync(_usernameBox.Text.Trim(), _passwordBox.Text).ConfigureAwait(true);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ApiException ex) when (IsDemoDeviceRefusal(ex))
            {
                _errorLabel.Text = "Вход в демо-доступ с этого компьютера отклонён";
                MessageBox.Show(this, ex.DetailMessage, "Демо-доступ DroN",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (ApiException ex)
            {
                // A 401 is reported as wrong credentials. Any other status shows the server's
                // detail message.
                _errorLabel.Text = ex.StatusCode == 401
                    ? "Неверный логин или пароль"
                    : "Ошибка: " + ex.DetailMessage;
            }
            catch (Exception ex)
            {
                // Any exception that is not an ApiException is reported as a failure to reach the
                // server.
                _errorLabel.Text = "Не удалось подключиться к серверу: " + ex.Message;
            }
            finally
            {
                _loginButton.Enabled = true;
            }
        }
    }
}
