using System;
using System.Windows;
using BravoLia.Licensing;

namespace BravoLia.UI
{
    /// <summary>
    /// Saisie de la clé et activation en ligne. DialogResult vaut true seulement si le serveur
    /// de licences a accepté la clé ; sinon son message reste affiché.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private readonly LicenseManager _licenseManager;

        public ActivationWindow(LicenseManager licenseManager)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            BtnActivate.IsEnabled = false;
            TxtActivationMessage.Visibility = Visibility.Collapsed;
            try
            {
                var result = await _licenseManager.ActivateOnlineAsync(TxtLicenseKey.Text);
                if (result.Success)
                {
                    DialogResult = true;
                    return;
                }
                TxtActivationMessage.Text = result.Message;
                TxtActivationMessage.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TxtActivationMessage.Text = ex.Message;
                TxtActivationMessage.Visibility = Visibility.Visible;
            }
            finally
            {
                BtnActivate.IsEnabled = true;
            }
        }
    }
}
