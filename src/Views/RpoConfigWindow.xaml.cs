using System.Windows;
using System.Windows.Controls;

namespace Coletor_Launcher.Views
{
    /// <summary>
    /// Lógica interna para RpoConfigWindow.xaml
    /// </summary>
    public partial class RpoConfigWindow : Window
    {
        public string Rpo { get; private set; } = string.Empty;
        public RpoConfigWindow()
        {
            InitializeComponent();
            RpoTextBox.Focus(); // Já deixa o cursor piscando no campo
        }
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(RpoTextBox.Text))
            {
                MessageBox.Show("O campo RPO é obrigatório.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Rpo = RpoTextBox.Text;
            this.DialogResult = true; // Retorna "OK" para a janela de instalação
            this.Close();
        }
    }
}
