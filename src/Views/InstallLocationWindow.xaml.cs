/*
 * Lets the user pick a parent folder for the installation, defaulting to Program Files, and shows
 * the final path, which is that parent combined with a fixed subfolder name. The browse dialog
 * sets SelectedParentPath directly, while typed text is applied only when Next is clicked. Next
 * creates the folder if needed and closes the window with DialogResult true. The close button
 * returns false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Coletor_Launcher.Views
{
    /// <summary>
    /// Lógica interna para InstallLocationWindow.xaml
    /// </summary>
    public partial class InstallLocationWindow : Window
    {
        public string SelectedParentPath { get; private set; }
        /// <summary>
        /// InstallPath is computed on every read, so it follows SelectedParentPath. For example, a
        /// parent of C:\Program Files gives C:\Program Files followed by the fixed subfolder.
        /// </summary>
        public string InstallPath => Path.Combine(SelectedParentPath, "Coletor GaldeLia");

        public InstallLocationWindow()
        {
            InitializeComponent();

            // Define o caminho padrão inicial caso a pessoa não mude nada
            SelectedParentPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            PathTextBox.Text = SelectedParentPath;
            AtualizarCaminhoFinal();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Selecione a pasta RAIZ para instalação";
                dialog.SelectedPath = PathTextBox.Text;
                dialog.ShowNewFolderButton = true; // Importante: Habilita o botão de criar nova pasta

                var result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    SelectedParentPath = dialog.SelectedPath;
                    PathTextBox.Text = SelectedParentPath;
                    AtualizarCaminhoFinal();
                }
            }
        }
        private void AtualizarCaminhoFinal()
        {
            // This guard skips the update when the label element does not exist.
            if (FinalPathText != null)
            {
                FinalPathText.Text = InstallPath;
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Se a pasta digitada não existe, o próprio programa tenta criar
            if (!Directory.Exists(PathTextBox.Text))
            {
                try
                {
                    Directory.CreateDirectory(PathTextBox.Text);
                }
                catch
                {
                    MessageBox.Show("Não foi possível acessar ou criar esta pasta. Tente outra.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Text typed by hand reaches SelectedParentPath only here, so the final-path label is
            // not refreshed while the user types.
            SelectedParentPath = PathTextBox.Text;
            this.DialogResult = true;
            this.Close();
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the mouse button is no longer down when it runs, and the
                // empty catch ignores that.
                try { this.DragMove(); } catch { }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
