/*
 * Asks whether this machine acts as the TEF server or as a client. In client mode it collects the
 * server's hostname or IP, either typed or taken from the name of an imported .key file. IsServer
 * follows the radio buttons. On Install, HostnameMaster becomes localhost for a server or the
 * trimmed text for a client, and the window then closes with DialogResult true.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
namespace Coletor_Launcher.Views
{
    /// <summary>
    /// Lógica interna para TefConfigWindow.xaml
    /// </summary>
    public partial class TefConfigWindow : Window
    {
        /// <summary>
        /// IsServer defaults to true, so the window still reports server mode if Radio_Checked
        /// never runs.
        /// </summary>
        public bool IsServer { get; private set; } = true;

        // O retorno é o Hostname (localhost ou IP)
        public string HostnameMaster { get; private set; } = "localhost";

        public TefConfigWindow()
        {
            InitializeComponent();
        }

        // Evento: Alterna entre mostrar a caixa de texto ou não
        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            // Verificação de segurança: Se o painel ainda não nasceu, aborta (retorna).
            if (PanelClientConfig == null || RadioServer == null) return;
            // IsChecked is a nullable bool, so comparing it to true treats null as unchecked,
            // which leads to the client branch.
            if (RadioServer.IsChecked == true)
            {
                PanelClientConfig.Visibility = Visibility.Collapsed;
                IsServer = true;
            }
            else
            {
                // Foi marcado "Este PC é Cliente"
                PanelClientConfig.Visibility = Visibility.Visible;
                IsServer = false;
            }
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Chave TEF (*.key)|*.key"; // <--- Aceita .key
            openFileDialog.Title = "Selecione a chave gerada no Servidor";

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Reading the file first means an unreadable file lands in the catch and
                    // leaves TxtHostname unchanged.
                    string content = System.IO.File.ReadAllText(openFileDialog.FileName);

                    // The hostname comes from the file name, not from its content. For example,
                    // importing servidor01.key sets SERVIDOR01.
                    TxtHostname.Text = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName).ToUpper();

                    MessageBox.Show("Configuração importada!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("Arquivo de chave inválido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnInstalar_Click(object sender, RoutedEventArgs e)
        {
            // Only client mode needs a hostname, and whitespace-only input counts as empty.
            if (!IsServer && string.IsNullOrWhiteSpace(TxtHostname.Text))
            {
                MessageBox.Show("Digite o nome do servidor ou IP.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            HostnameMaster = IsServer ? "localhost" : TxtHostname.Text.Trim();

            this.DialogResult = true;
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) this.DragMove();
        }
    }
}
