/*
 * Drives a two-step sign-up form: the user first requests a verification code for an email, then
 * submits name, email, code and password. Each call runs on a fresh ApiService through Task.Run,
 * and its result is shown through SetMessage, which colours the text green or red by the success
 * flag. After a successful registration the view pauses and raises BackToLoginRequested so its
 * host can switch views.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class RegisterView : UserControl
    {
        public event EventHandler RegistrationSuccess;
        public event EventHandler BackToLoginRequested;
        public event EventHandler Cancelled;

        public RegisterView()
        {
            InitializeComponent();
        }

        private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                SetMessage("Ingrese un correo electrónico válido.", false);
                return;
            }

            // Held disabled until the reply arrives so one click sends one request.
            BtnSendCode.IsEnabled = false;
            BtnSendCode.Content = "Enviando...";

            var api = new ApiService();
            // The await resumes on the UI thread, so the button and message can be updated
            // afterwards.
            var response = await Task.Run(() => api.SendVerificationCodeAsync(email));

            SetMessage(response.Message, response.Success);

            BtnSendCode.IsEnabled = true;
            BtnSendCode.Content = "Enviar Código";
        }

        private void BtnGeneratePassword_Click(object sender, RoutedEventArgs e)
        {
            const string chars = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*";
            char[] password = new char[10];
            for (int i = 0; i < 10; i++)
            {
                // The alphabet has 69 characters; GetInt32 picks a uniform index from a
                // cryptographic generator for each of the 10 positions.
                password[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            // Replaces any typed password; the alphabet has no whitespace, so the later Trim
            // leaves it intact.
            TxtPassword.Text = new string(password);
            SetMessage("Contraseña generada con éxito.", true);
        }

        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            string nombre = TxtNombre.Text.Trim();
            string email = TxtEmail.Text.Trim();
            string code = TxtCode.Text.Trim();
            string password = TxtPassword.Text.Trim();

            // Trim runs first, so a whitespace-only field counts as empty.
            if (string.IsNullOrEmpty(nombre) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(password))
            {
                SetMessage("Todos los campos son obligatorios.", false);
                return;
            }

            BtnRegister.IsEnabled = false;
            SetMessage("Registrando cuenta...", true);
            
            var api = new ApiService();
            var response = await Task.Run(() => api.RegisterUserAsync(nombre, email, code, password));

            if (response.Success)
            {
                SetMessage("¡Cuenta creada! Redirigiendo al inicio de sesión...", true);
                // Gives the user time to read the confirmation; the register button stays disabled
                // on this path.
                await Task.Delay(1500);
                BackToLoginRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SetMessage(response.Message, false);
                // Re-enabled only on failure so the user can correct the fields and retry.
                BtnRegister.IsEnabled = true;
            }
        }

        private void SetMessage(string msg, bool success)
        {
            TxtMessage.Foreground = success ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 83, 79));
            TxtMessage.Text = msg;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        private void BtnBackToLogin_Click(object sender, RoutedEventArgs e)
        {
            BackToLoginRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
