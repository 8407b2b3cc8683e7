/*
 * Collects user feedback in a dialog. The constructor fills the e-mail box from the current
 * license activation. Send checks the title, builds a FeedbackReport from the form, the chosen
 * kind, product data and the activation id, and awaits FeedbackService.SendAsync. It closes on
 * success or warns on failure. The send button stays disabled while the request runs.
 */
using Money_Calendar.Licensing;
using Money_Calendar.Models;
using Money_Calendar.Services;
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Views
{
    public partial class FeedbackWindow : Window
    {
        // Конструктор
        public FeedbackWindow()
        {
            InitializeComponent();

            // Предзаполнение e-mail из данных активации пользователя
            ActivationResponse Identity = LicenseManager.Instance().License;
            // If no license is loaded, Identity is null and the e-mail box starts empty. The user
            // can still edit it.
            EmailText.Text = Identity?.Activation.User.Email ?? "";

            // Сразу готовность вписать заголовок
            TitleText.Focus();
        }

        // Возвращает тег выбранного типа отзыва("LIKE" и т.д.)
        private string SelectedKind
        {
            get
            {
                // The buttons are checked in this fixed order, and the first checked one gives its
                // Tag. If a Tag is not a string, the result is "".
                foreach (RadioButton rb in new[] { KindLike, KindDislike, KindBug, KindIdea })
                    if (rb.IsChecked == true)
                        return rb.Tag as string ?? "";
                // If no kind is selected, an empty tag is sent. A kind is not required.
                return "";
            }
        }

        // Обработчик кнопки отправки
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // Краткая валидация: заголовок обязателен
            if (string.IsNullOrWhiteSpace(TitleText.Text))
            {
                // A title that is only whitespace, such as "   ", counts as empty. It stops the
                // send before any report is built.
                MessageBox.Show(this, Properties.Resources.Text_FeedbackTitleRequired, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                TitleText.Focus();
                return;
            }

            // Сбор данных обратной связи
            ActivationResponse Identity = LicenseManager.Instance().License;
            // The license is read again at send time. The e-mail comes from the text box, so user
            // edits win over the license value.
            FeedbackReport report = new FeedbackReport
            {
                FeedbackTitle = TitleText.Text.Trim(),
                FeedbackDescription = DescriptionText.Text.Trim(),
                FeedbackTagItem = SelectedKind,
                ProductCodeName = Properties.Resources.AppCodeName,
                ProductVersion = ProductInfo.RTMProductVersion,
                FeedbackActivationId = LicenseManager.Instance().GetActivationId().ToString(),
                FeedbackUserEmail = EmailText.Text.Trim(),
                FeedbackUserName = Identity?.Activation.User.Name ?? ""
            };

            // Блокировка кнопки и ожидание результата отправки сообщения обратной связи
            SendButton.IsEnabled = false;
            // Disabling the button stops a second click from starting another send while the first
            // is awaited.
            SendButton.Content = Properties.Resources.Button_Sending;
            try
            {
                // The await resumes on the UI thread, so the message boxes and Close run there.
                bool sent = await FeedbackService.SendAsync(report);
                if (sent)
                {
                    MessageBox.Show(this, Properties.Resources.Text_FeedbackThanks, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                }
                else
                    MessageBox.Show(this, Properties.Resources.Text_FeedbackSendError, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The finally block restores the button even when SendAsync throws, so the user
                // can retry.
                SendButton.Content = Properties.Resources.Button_Send;
                SendButton.IsEnabled = true;
            }
        }

        // Обработчик кнопки отмены
        private void Cancel_Click(object sender, RoutedEventArgs e) =>
            Close();
    }
}
