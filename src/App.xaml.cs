using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Coletor_Launcher.Service.Shared;

namespace Coletor_Launcher
{
    public partial class App : Application
    {
        // P/Invoke para anexar ao console do processo pai
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(Int32 dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;

        public const string LauncherMutexName = @"Global\Coletor_galdelia_Launcher_Mutex";
        private Mutex _mutex;

        // 1. Carrega o evento ao iniciar a aplicação
        public App()
        {
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
        }
       

        protected override async void OnStartup(StartupEventArgs e)
        {
            bool isTestMode = e.Args.Any(arg => arg.Trim().Equals("--test-mode", StringComparison.OrdinalIgnoreCase));

            if (isTestMode)
            {
                AttachConsole(ATTACH_PARENT_PROCESS); 
                Console.WriteLine("\n=======================================");
                Console.WriteLine("🧪 LAUNCHER EM MODO DE TESTE (HEADLESS)");
                Console.WriteLine("=======================================");

                try
                {
                    // Roda a bateria e aguarda o retorno
                    bool sucesso = await Coletor_Launcher.Tests.TestRunnerService.ExecutarBateriaDeTestes();

                    Console.WriteLine($"\nFinalizando processo. Status: {(sucesso ? "SUCESSO" : "FALHA")}");

                    // Manda o código de saída correto para o sistema operacional
                    Environment.Exit(sucesso ? 0 : 1);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\n💀 ERRO FATAL NO RUNNER: {ex}");
                    Environment.Exit(1);
                }

                // Impede que o resto do código (interface gráfica) tente executar
                return;
            }

            // 1. Verificação de Instância Única (Mutex)
            try
            {
                _mutex = new Mutex(true, LauncherMutexName, out bool createdNew);
                if (!createdNew)
                {
                    // Se não criou (retornou false), outro já está lá.
                    MessageBox.Show("O Launcher do Coletor GaldeLia já está em execução.", "Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                    return; // Interrompe a inicialização
                }
            }
            catch (Exception ex)
            {
                // Pode falhar se o nome for inválido ou por permissão
                MessageBox.Show("Ocorreu um erro ao verificar instâncias: " + ex.Message, "Erro de Inicialização", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }

            // 2. Verificação de Privilégios
            if (!IsRunningAsAdmin())
            {
                MessageBox.Show("O Launcher precisa ser executado como Administrador para funcionar corretamente.\n\n" +
                                "Por favor, clique com o botão direito no ícone e selecione 'Executar como administrador'.",
                                "Privilégios Necessários", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return; // Interrompe a inicialização
            }
            base.OnStartup(e);

            var mainWindow = new MainWindow();
            mainWindow.Show();
        }
        private static bool IsRunningAsAdmin()
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        // 2. O Método de Captura (The Final Boss)
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Diz pro Windows: "Não precisa fechar na cara, eu to tratando aqui"
            e.Handled = true;

            // Monta o relatório (igual fizmos no Updater)
            string mensagem = "===================== LAUNCHER CRASH REPORT =====================\n\n" +
                              "Um erro fatal e inesperado ocorreu no LAUNCHER:\n\n" +
                              "Mensagem: " + e.Exception.Message + "\n" +
                              "\nRastreamento (Stack Trace):\n" + e.Exception.StackTrace + "\n\n";

            if (e.Exception.InnerException != null)
            {
                mensagem += "--- Causa Raiz (Inner Exception) ---\n" +
                            $"Mensagem: {e.Exception.InnerException.Message}\n\n" +
                            $"Rastreamento: {e.Exception.InnerException.StackTrace}\n";
            }

            mensagem += "========================================================";

            // Salva o Log
            try
            {
                LauncherLogger.Log(mensagem);
                MessageBox.Show("Ocorreu um erro crítico no Launcher. Um log foi criado em laucher_log.txt.",
                               "Erro Fatal do Launcher",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Se falhar até o log...
                MessageBox.Show("Erro ao salvar log: " + ex.Message, "Falha no Log", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Fecha o Launcher para não ficar zumbi
                Application.Current.Shutdown();
            }
        }
    }
}
