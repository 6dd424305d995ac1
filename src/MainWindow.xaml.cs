/*
 * Runs the launcher's startup window. When it loads, it starts the update services, reads the
 * configuration, syncs the route file, checks for a launcher self-update, and then branches on
 * whether the saved install root holds the marker file. An existing install goes through an
 * integrity repair, a backup, a remote version query and an optional download before the Coletor
 * is started with a "timestamp;hash" argument and the window closes. A first run collects the
 * location, RPO and TEF settings through dialogs, then downloads and lays out the folders,
 * registers the app, starts the installed launcher and shuts down. _paths, _coletorUpdateService
 * and _ctsDownload carry state between these steps, and Narrar and AtualizarInterface report
 * progress.
 */
using System.Diagnostics; // Necessário para o Stopwatch
using Coletor_Launcher.Models;
using Coletor_Launcher.Service;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Launcher;
using Coletor_Launcher.Service.Shared;
using Coletor_Launcher.Views;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Coletor_Launcher
{
    public partial class MainWindow
    {
        // --- SERVIÇOS E ESTADO ---
        private UpdateService _launcherUpdateService;
        /// <summary>
        /// Created in MainWindow_Loaded after the route sync and before either flow starts. The
        /// flows test it for null before downloading and throw or skip if it is missing.
        /// </summary>
        private ColetorUpdateService _coletorUpdateService;
        /// <summary>
        /// A new source is made for each download. BtnPular_Click cancels it, and it stays null
        /// until the first download, which is why the click handler uses ?. on it.
        /// </summary>
        private CancellationTokenSource _ctsDownload;
        /// <summary>
        /// Stays null until an install root is known. It is set from the saved path when that
        /// install is valid, or from the user's chosen folder during a first install. Several
        /// methods return early while it is null.
        /// </summary>
        private AppPaths _paths;

        // --- CONSTANTES ---
        private const string NomeApp = "Coletor GaldeLia";
        /// <summary>
        /// The presence of this file at the install root is what ValidarInstalacao requires. A
        /// first install creates it, so later starts take the normal flow.
        /// </summary>
        private const string NomeArquivoMarcador = ".installed";

        // --- CRONÔMETRO DE ALTA PRECISÃO ---
        private readonly Stopwatch _globalWatch = new Stopwatch();
        public MainWindow()
        {
            InitializeComponent();
            // The theme is applied right after InitializeComponent because it needs the named
            // elements that the XAML creates.
            ThemeManager.AplicarTemaSazonal(ChristmasDecorations, RootBorder, RootShadow);

            this.Title = "Coletor GaldeLia Launcher";

            // All startup work waits for Loaded, so the status elements exist before Narrar writes
            // to them.
            this.Loaded += MainWindow_Loaded;
        }
       
        // --- MÉTODO DE NARRAÇÃO (LOGS) ---
        private void Narrar(string etapa, string detalhe, bool logar = true)
        {
            // Narrar always switches the bar to indeterminate. Percentage updates call
            // AtualizarInterface directly with a value instead.
            AtualizarInterface(etapa, detalhe, true); // Atualiza visualmente

            // With logar set to false only the screen changes and nothing is written to the log.
            if (logar)
            {
                // Formata o tempo decorrido (Ex: 0.2s, 10.5s)
                string tempo = _globalWatch.IsRunning
                    ? $"[{_globalWatch.ElapsedMilliseconds}ms]"
                    : "[INIT]";

                // The time is measured from when _globalWatch starts in MainWindow_Loaded, for
                // example "[NARRADOR] [1520ms] Bootstrap: ...". Before the watch starts, or after
                // IniciarColetor stops it, the prefix is [INIT].
                LauncherLogger.Log($"[NARRADOR] {tempo} {etapa}: {detalhe}");
            }
        }

        /// <summary>
        /// As an async void handler nothing awaits it, so the try/catch below is the place where
        /// any failure from the awaited steps ends up.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starting the watch here makes every Narrar timestamp relative to the moment the
            // window loads.
            _globalWatch.Start();
            try
            {
                Narrar("Iniciando Sistema", "Preparando motores...");
                await Task.Delay(500);

                Narrar("Bootstrap", "Inicializando serviços de atualização...");
                _launcherUpdateService = new UpdateService();
                // Must finish before CurrentManifest, CurrentLauncherVersion and
                // CheckForLauncherUpdate are used further down.
                await _launcherUpdateService.InitializeAsync();

                Narrar("Configuração", "Lendo manifesto do Launcher...");
                // ConfigService.Current is read on the next lines, so the configuration has to be
                // loaded first.
                ConfigService.LoadConfiguration();

                // --- INJEÇÃO DE ROTAS ---
                Narrar("Gatekeeper de Rotas", "Iniciando interceptação de rotas...");

                var syncService = new ConfigSyncService();

                // Teste de conexão prévia (ajuda a saber se é erro de URL ou Internet)
                string urlTeste = ConfigService.Current.UrlConfigColetor;
                Narrar("Gatekeeper", "Alvo detectado: " + urlTeste);

                Narrar("Gatekeeper", "Baixando JSON de rotas da nuvem...");

                // Cronometra o download para bater com o PowerShell
                var swRota = Stopwatch.StartNew();
                // The result is only a flag. A failed sync does not stop startup; it only changes
                // which message is logged.
                bool sucesso = await syncService.AtualizarRotasDoColetorAsync();
                swRota.Stop();

                if (sucesso)
                {
                    // Prova Real: Verifica se o arquivo apareceu
                    string caminhoBin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ns_config.bin");
                    // Length is read below, so if the file is absent after a reported success, the
                    // resulting exception reaches the outer catch and startup ends.
                    var fileInfo = new FileInfo(caminhoBin);

                    Narrar("Gatekeeper Sucesso", $"JSON baixado e Criptografado (Legacy) em {swRota.ElapsedMilliseconds}ms.");
                    Narrar("Gatekeeper Detalhes", $"Arquivo gerado: {caminhoBin} ({fileInfo.Length} bytes).");
                }
                else
                {
                    // The launch goes on regardless. IniciarColetor copies ns_config.bin only if
                    // it exists.
                    Narrar("Gatekeeper Alerta", "Falha ao baixar rotas. O Coletor usará o cache local ou fallback.");
                }
                // ------------------------

                _coletorUpdateService = new ColetorUpdateService();

                // Títulos baseados no Manifesto
                string ambiente = _launcherUpdateService.CurrentManifest?.Ambiente ?? "Desconhecido";
                // The environment falls back to "Desconhecido" when there is no manifest, so the
                // title is still built.
                this.Title = $"Coletor Launcher | v{_launcherUpdateService.CurrentLauncherVersion} ({ambiente})";

                Narrar("Ambiente", "Operando em: " + ambiente);

                SystemUtils.LimparUpdaterResidual();
                ShortcutService.GarantirAtalhoEmBackground(NomeApp);

                Narrar("Self-Update", "Verificando se o Launcher precisa de atualização...");
                await Task.Delay(500);

                // A Progress<double> created on the UI thread posts each report back to it. The
                // bar becomes determinate and shows p rounded to whole percent.
                var progressLauncher = new Progress<double>(p =>
                {
                    AtualizarInterface("Atualizando Launcher", $"Baixando nova versão... {p:F0}%", false, p);
                });

                // The self-update check runs before the install branch, so both the normal flow
                // and the first-time setup run on the launcher version left after it.
                await _launcherUpdateService.CheckForLauncherUpdate(progressLauncher);

                string instalado = SystemUtils.LerCaminhoInstalacao();
                // A null path, a missing folder or a missing marker file all send execution to the
                // first-time setup.
                if (ValidarInstalacao(instalado))
                {
                    Narrar("Instalação", "Instalação válida encontrada. Iniciando fluxo...");
                    // From here on, the normal flow and IniciarColetor resolve every folder and
                    // file through this root.
                    _paths = new AppPaths(instalado);
                    await FluxoDeInicializacaoNormal();
                }
                else
                {
                    Narrar("Instalação", "Nenhuma instalação válida detectada. Iniciando Setup.");
                    // The window stays hidden while the setup dialogs run.
                    // ExecutarInstalacaoPrimeiraVezAsync shows it again after the last dialog.
                    this.Hide();
                    await ExecutarInstalacaoPrimeiraVezAsync();
                }
            }
            catch (Exception ex)
            {
                // The full exception, including its stack, goes to the log; the message box shows
                // only the message text.
                LauncherLogger.Log($"ERRO FATAL: {ex}");
                MessageBox.Show("Erro fatal na inicialização: " + ex.Message, "Erro Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        private async Task FluxoDeInicializacaoNormal()
        {
            // Guards the _paths members used below. Without a root there is nothing to check, so
            // the method does nothing.
            if (_paths == null) return;

            Narrar("Integridade", "Verificando saúde dos arquivos...");
            await Task.Delay(800);

            // Returns a pair. When integro is false but no file is named, the repair block is
            // skipped and the flow continues.
            var (integro, corruptFile) = await IntegrityService.VerificarSanidadeBasicaAsync(_paths.PastaApp);

            if (!integro && corruptFile != null)
            {
                Narrar("Reparo", "Arquivo corrompido detectado: " + Path.GetFileName(corruptFile));
                await Task.Delay(1000);

                // An automatic restore from backup is tried first. Only when it fails is the user
                // asked to choose between reset and quit.
                if (BackupService.TentarRestauracaoAutomatica(_paths.PastaApp, corruptFile))
                {
                    Narrar("Reparo", "Backup restaurado com sucesso!");
                    await Task.Delay(1500);
                }
                else
                {
                    var result = MessageBox.Show("Arquivo corrompido e sem backup. Deseja resetar a instalação?", "Erro Crítico", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The corrupt file is removed and the flow goes on with it missing. A
                        // failed delete is ignored.
                        try { File.Delete(corruptFile); } catch { }
                    }
                    else { Application.Current.Shutdown(); return; }
                }
            }

            // The backup runs after the repair step, so it is taken from the folder as it stands
            // after any restore or delete.
            BackupService.ExecuteBackup(_paths.PastaApp);
            ShortcutService.CreateShortcutIfNeeded(NomeApp, Path.Combine(_paths.PastaLauncher, "Coletor_Launcher.exe"), _paths.PastaLauncher);

            Narrar("Update Coletor", "Consultando servidor de versões...");

            // Only an exception sets isOffline. A call that returns null instead reaches the else
            // branch, where the missing ManifestUrl throws.
            VersionInfo infoVersaoRemota = null;
            bool isOffline = false;

            try
            {
                // Tenta buscar o manifesto do Coletor na Nuvem
                if (_coletorUpdateService != null)
                {
                    infoVersaoRemota = await _coletorUpdateService.ObterInformacoesVersaoAsync();
                }
            }
            catch (Exception ex)
            {
                // Se falhar (Sem Internet), ativa o Modo Offline
                LauncherLogger.Log($"Offline: {ex.Message}");
                // A thrown version query is the only signal for offline mode. The reason is
                // logged, and the integrity check and update are skipped below.
                isOffline = true;
            }

            // --- BIFURCAÇÃO DO FLUXO ---
            if (isOffline)
            {
                // Offline mode launches whatever is already installed, without checking the
                // manifest or downloading.
                Narrar("Offline", "Sem conexão. Iniciando modo offline.");
                await Task.Delay(1500);

                // Pula tudo e vai direto pro Coletor
                await IniciarColetor();
            }
            else
            {
                // Se conectou, segue o fluxo normal
                string urlManifestoColetor = infoVersaoRemota?.ManifestUrl ?? throw new Exception("URL Manifesto inválida");
                // A failed integrity result is passed on as forcarReparo, so a download happens
                // even when the version numbers match.
                var integridadeColetor = await IntegrityService.VerifyColetorIntegrity(_paths.PastaApp, urlManifestoColetor);
                await VerificarAtualizacoesColetorAsync(!integridadeColetor.IsSuccess, infoVersaoRemota);
            }
        }

        /// <summary>
        /// Decides whether to download, based on the local version text, the remote version, the
        /// repair flag and whether the executable exists. In every path that finishes it either
        /// starts the Coletor or shuts the launcher down, except when IniciarColetor leaves the
        /// window open.
        /// </summary>
        private async Task VerificarAtualizacoesColetorAsync(bool forcarReparo, VersionInfo info)
        {
            if (_paths == null) return;

            // 0. O COLETOR PRECISA ESTAR FECHADO
            if (!SystemUtils.GarantirColetorFechado())
            {
                // The update is not attempted while the Coletor is open. The launcher exits and
                // the Coletor is not started.
                MessageBox.Show("O Coletor parece estar aberto. Por favor, feche-o para atualizar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return;
            }

            // 1. O QUE ESTÁ INSTALADO DE FATO?
            string versaoLocal = File.Exists(_paths.ArquivoVersaoLocal)
                ? await File.ReadAllTextAsync(_paths.ArquivoVersaoLocal)
                : "0.0.0";

            // 2. COMPARAÇÃO SIMPLES E DIRETA
            bool atualizacaoNecessaria = VersionUtils.AreVersionsDifferent(versaoLocal, info.Version);

            // 3. PROCESSO DE ATUALIZAÇÃO
            if (info.Version != null && (atualizacaoNecessaria || forcarReparo || !File.Exists(_paths.ExecutavelColetor)))
            {
                // Reached when a remote version exists and any of three things holds: the versions
                // differ, a repair is forced, or the executable is missing. For example, with no
                // local version file the local value is "0.0.0". The message names info.Version
                // even when only a repair triggered the download.
                Narrar("Update", "Nova versão disponível: " + info.Version + ". Iniciando download...");
                await Task.Delay(1000);

                // Preparação da UI para Download
                BtnPular.Visibility = Visibility.Visible;
                // The token goes only to DownloadUpdateAsync, so the skip button can interrupt the
                // download but not the installation that follows.
                _ctsDownload = new CancellationTokenSource();

                var progress = new Progress<double>(p =>
                {
                    // Each report sets the bar to p and shows it rounded, so a report of 37.6
                    // shows as "38%".
                    AtualizarInterface("Baixando Atualização", $"Baixando arquivos... {p:F0}%", false, p);
                });

                try
                {
                    // Both services are needed below; a missing one turns into the generic error
                    // path, which shuts the launcher down.
                    if (_coletorUpdateService == null || _launcherUpdateService == null)
                        throw new Exception("Serviços não iniciados.");

                    // Download
                    string zip = await _coletorUpdateService.DownloadUpdateAsync(
                        info.Url,
                        info.Checksum,
                        progress,
                        _ctsDownload.Token);

                    // Instalação
                    Narrar("Instalação", "Aplicando arquivos...");
                    // The skip button is hidden once the download has finished, because cancelling
                    // no longer has any effect on the install step.
                    BtnPular.Visibility = Visibility.Hidden;

                    // The downloaded archive is applied over the app folder, with the service
                    // deciding what it keeps.
                    await _coletorUpdateService.InstalarUpdateComPreservacaoAsync(zip, _paths.PastaApp);

                    // --- REGISTRO DE VERSÃO ---

                    // 1. Salva no Arquivo Texto
                    await File.WriteAllTextAsync(_paths.ArquivoVersaoLocal, info.Version);

                    // Limpeza do Zip
                    try { File.Delete(zip); } catch { }

                    // 2. Registro no Windows
                    Narrar("Concluído", "Sistema atualizado com sucesso!");
                    // The launcher copy inside the install tree is what gets registered, not the
                    // process that is running now.
                    string exeLauncher = Path.Combine(_paths.PastaLauncher, "Coletor_Launcher.exe");

                    // Passamos _paths.RaizInstalacao e info.Version
                    // Isso vai fazer o caminho aparecer direitinho no Regedit
                    ShortcutService.RegistrarDesinstaladorNoWindows(
                        NomeApp,
                        _paths.RaizInstalacao,
                        exeLauncher,
                        info.Version
                    );

                    await File.WriteAllTextAsync(_paths.ArquivoVersaoLocal, info.Version);

                    // 3. Limpa o ZIP baixado
                    try { File.Delete(zip); } catch { }

                    Narrar("Concluído", "Sistema atualizado com sucesso!");
                    await Task.Delay(1000);

                    // Inicia o Coletor
                    await IniciarColetor();
                }
                catch (OperationCanceledException)
                {
                    // A skip raises this exception from the download. The existing installation is
                    // launched and the local version file is left as it was.
                    Narrar("Cancelado", "Usuário pulou atualização.");
                    await Task.Delay(1000);
                    await IniciarColetor();
                }
                catch (Exception ex)
                {
                    // Any other failure ends the launcher without starting the Coletor.
                    MessageBox.Show("Erro update: " + ex.Message, "Erro de Atualização", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
            else
            {
                // Versões iguais e arquivos ok
                Narrar("Pronto", "Sistema atualizado.");
                // No download was needed, so the installed Coletor is started as it is.
                await Task.Delay(1200);
                await IniciarColetor();
            }
        }

        /// <summary>
        /// Copies the route file into the app, builds the launch token, starts the Coletor, waits
        /// briefly for its window and then closes this window. It stops without closing the window
        /// if the executable is missing or the start throws.
        /// </summary>
        private async Task IniciarColetor()
        {
            if (_paths == null) return;

            Narrar("Boot", "Preparando ambiente para o Coletor...");
            await Task.Delay(500);

            // Without the executable only an error is shown and the launcher window stays open.
            if (File.Exists(_paths.ExecutavelColetor))
            {
                // ============================================================
                // 0. INJEÇÃO DE ROTAS
                // ============================================================
                try
                {
                    // This is the file written by the route sync in the launcher's own folder. It
                    // is copied, overwriting, into the app folder and its Security subfolder. If
                    // it is absent nothing is copied, and any failure is only logged.
                    string origem = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ns_config.bin");
                    if (File.Exists(origem))
                    {
                        string destino = Path.Combine(_paths.PastaApp, "Security");
                        if (!Directory.Exists(destino)) Directory.CreateDirectory(destino);

                        File.Copy(origem, Path.Combine(_paths.PastaApp, "ns_config.bin"), true);
                        File.Copy(origem, Path.Combine(destino, "ns_config.bin"), true);

                        LauncherLogger.Log($"[Injeção] Arquivo de rotas transplantado com sucesso.");
                    }
                }
                catch (Exception ex)
                {
                    LauncherLogger.Log($"[Injeção] Falha ao copiar ns_config.bin: {ex.Message}");
                }
                // ============================================================
                // 1. GERAÇÃO DO TOKEN DE SEGURANÇA (Nativo C#)
                // ============================================================
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The timestamp is in whole UTC seconds. The token is that number, a semicolon,
                // and the SHA-256 string of the number joined directly to this key; for a
                // timestamp of 12345 the hash input starts with "12345".
                string chaveMestra = "<CHAVE_MESTRA>";

                // Calcula o Hash SHA256 localmente
                string hashCalculado = Coletor_Launcher.Service.Coletor.ColetorUpdateService.CalcularHashString($"{timestamp}{chaveMestra}");

                // Monta string final: "timestamp;hash"
                string tokenFinal = $"{timestamp};{hashCalculado}";

                Narrar("Lançamento", "Sincronizando injeção de segurança...");

                // ============================================================
                // 2. EXECUÇÃO DO EXECUTÁVEL (.NET 8)
                // ============================================================
                // O "Runner.ps1" não existe mais. O Coletor.exe sabe iniciar se ele próprio.

                var psi = new ProcessStartInfo(_paths.ExecutavelColetor)
                {
                    // Passa o Token como argumento único
                    Arguments = $"\"{tokenFinal}\"",

                    UseShellExecute = true,
                    WorkingDirectory = _paths.PastaApp
                };

                // ============================================================

                try
                {
                    // 3. LANÇA O PROCESSO
                    // Como o Coletor agora é .NET 8, essa trava funciona perfeitamente.
                    var coletorProcess = Process.Start(psi);

                    // The process can come back as null. Otherwise the loop polls up to 50 times
                    // at 100 ms, about 5 seconds. It stops early when the process exits, and when
                    // a window appears it waits a further 500 ms.
                    if (coletorProcess != null)
                    {
                        // Espera o Coletor subir, mas com limite de tempo (evita hang forever)
                        for (int tentativas = 0; tentativas < 50; tentativas++) // Max 5 segundos
                        {
                            if (coletorProcess.HasExited) break;

                            // Refresh drops the cached process information, so MainWindowHandle is
                            // read again on each pass instead of staying at its first value.
                            coletorProcess.Refresh();

                            // Verifica se a janela apareceu
                            if (coletorProcess.MainWindowHandle != IntPtr.Zero)
                            {
                                await Task.Delay(500); // Delay visual
                                break;
                            }

                            await Task.Delay(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LauncherLogger.Log($"[Erro Crítico] Falha ao iniciar Coletor: {ex.Message}");
                    MessageBox.Show($"Erro ao iniciar o Coletor:\n{ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here keeps the launcher open after a failed start, so the error
                    // stays visible.
                    return; // Aborta o fechamento do Launcher se falhar
                }

                // The launcher closes even when the Coletor exited early or no window appeared
                // within the wait.
                Narrar("Sucesso", "Coletor iniciado. Encerrando Launcher...");
                await Task.Delay(400);

                _globalWatch.Stop();
                this.Close();
            }
            else
            {
                MessageBox.Show("Executável do Coletor não encontrado na pasta de instalação.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private async Task ExecutarInstalacaoPrimeiraVezAsync()
        {
            // 1. Detecta se o RPO veio "impresso" no nome do instalador
            string meuNome = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            string rpoConfig = "";
            bool rpoMagicoDetectado = false;

            // Busca simples: Procura padrão "Coletor_Launcher_VALOR"
            if (meuNome.StartsWith("Coletor_Launcher_", StringComparison.OrdinalIgnoreCase) && meuNome.Length > "Coletor_Launcher_".Length)
            {
                rpoConfig = meuNome.Substring("Coletor_Launcher_".Length); // Ex: "VALOR"
                rpoMagicoDetectado = true;
            }

            // 2. Escolhe o local de instalação AGORA
            var installWindow = new Views.InstallLocationWindow();
            // Cancelling any of the setup dialogs shuts the launcher down before anything is
            // written to disk.
            if (installWindow.ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }

            string parent = installWindow.SelectedParentPath;
            // The install root is always the chosen parent plus the app name, for example the
            // parent followed by "\Coletor GaldeLia".
            _paths = new AppPaths(Path.Combine(parent, NomeApp));

            // 3. Lógica do RPO (Mágico OU Manual)
            if (rpoMagicoDetectado)
            {
                // Usa o que veio do nome do arquivo
                Narrar("Instalação Assistida", $"RPO '{rpoConfig}' detectado no instalador. Avançando...");
                await Task.Delay(1000); // Só um respiro visual
            }
            else
            {
                // Abre a janela pedindo RPO (Modo normal)
                var rpoWindow = new Views.RpoConfigWindow();
                if (rpoWindow.ShowDialog() != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                // The RPO typed in the dialog takes the place of the empty default that was set
                // when no RPO came from the file name.
                rpoConfig = rpoWindow.Rpo;
            }

            // 3b. Configuração do TEF (Servidor ou Cliente)
            var tefWindow = new Views.TefConfigWindow();
            // The window is kept so its HostnameMaster value can be written into config.ini later.
            if (tefWindow.ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }

            // 4. Mostra a janela principal e começa o trabalho pesado
            this.Show();
            Narrar("Instalação", rpoMagicoDetectado ? "Montando ambiente customizado..." : "Preparando ambiente limpo...");
            await Task.Delay(1000);

            try
            {
                // Limpa qualquer resto de instalação anterior e recria as pastas
                if (Directory.Exists(_paths.RaizInstalacao))
                {
                    // The existing root is deleted recursively, with all its contents, so the
                    // fresh layout starts from an empty folder.
                    Directory.Delete(_paths.RaizInstalacao, true);
                }
                Directory.CreateDirectory(_paths.PastaApp);
                Directory.CreateDirectory(_paths.PastaLauncher);

                Narrar("Download", "Obtendo a versão mais recente...");

                // Busca a versão
                if (_coletorUpdateService == null) throw new Exception("Serviço de Coletor não iniciado.");
                var infoVersao = await _coletorUpdateService.ObterInformacoesVersaoAsync();

                // Download
                _ctsDownload = new CancellationTokenSource();
                var progress = new Progress<double>(p => AtualizarInterface("Baixando Sistema", $"Download em andamento... {p:F0}%", false, p));

                string caminhoZip = await _coletorUpdateService.DownloadUpdateAsync(infoVersao.Url, infoVersao.Checksum, progress, _ctsDownload.Token);

                // Instalação
                Narrar("Configurando", "Descompactando arquivos...");
                // The archive is extracted into the new app folder. The running executable is then
                // copied into the launcher folder, overwriting any copy, so later starts run from
                // inside the install tree.
                await _coletorUpdateService.InstalarUpdateComPreservacaoAsync(caminhoZip, _paths.PastaApp);

                // Copia o Launcher para a pasta interna (para atualizações futuras)
                File.Copy(Environment.ProcessPath, Path.Combine(_paths.PastaLauncher, "Coletor_Launcher.exe"), true);

                // 1. Cria config.ini com o RPO (Seja ele mágico ou da janela)
                string configIni = Path.Combine(_paths.PastaApp, "config.ini");
                // Lines are separated by \n. With the RPO "ABC" the file reads "[Config]", then
                // "RPO=ABC", then "HostnameMaster=" followed by the dialog's value.
                await File.WriteAllTextAsync(configIni, $"[Config]\nRPO={rpoConfig}\nHostnameMaster={tefWindow.HostnameMaster}");

                // 2. Salva a versão local
                await File.WriteAllTextAsync(_paths.ArquivoVersaoLocal, infoVersao.Version);

                // 3. Salva o caminho de instalação no Windows
                SystemUtils.SalvarCaminhoInstalacao(_paths.RaizInstalacao);

                // 4. Cria o arquivo marcador .installed na RAIZ (Isso ativa o modo automático na próxima vez)
                File.Create(Path.Combine(_paths.RaizInstalacao, NomeArquivoMarcador)).Close();

                // 5. Cria atalho
                ShortcutService.CreateShortcutIfNeeded(NomeApp, Path.Combine(_paths.PastaLauncher, "Coletor_Launcher.exe"), _paths.PastaLauncher);
                string exePath = Path.Combine(_paths.PastaLauncher, "Coletor_Launcher.exe");
                // "1.0.0" is used only when there is no version info.
                string versao = infoVersao?.Version ?? "1.0.0";

                // Chama o serviço para injetar no "Adicionar ou Remover Programas"
                ShortcutService.RegistrarDesinstaladorNoWindows(
                    NomeApp,
                    _paths.RaizInstalacao,
                    exePath,
                    versao
                );

                // --- FIM DA INSTALAÇÃO: AUTO-EXCLUSÃO DO INSTALADOR ---

                string exeAtual = Environment.ProcessPath; // Quem sou eu (instalador)

                // 1. Sobe o Launcher oficial na pasta installed
                Process.Start(new ProcessStartInfo(exePath)
                {
                    WorkingDirectory = _paths.PastaLauncher,
                    UseShellExecute = true
                });

                // 2. Se estiver rodando de um local diferente do final, deleta a si mesmo
                if (!exeAtual.Equals(exePath, StringComparison.OrdinalIgnoreCase))
                {
                    // The installer's own file is removed only when it is not the launcher copy
                    // that was just started. The paths are compared without regard to case.
                    Narrar("Limpeza", "Aguardando o instalador finalizar para auto-remoção...");

                    // O Script espera este processo atual (PID) morrer, e aí apaga o arquivo
                    int meuPid = Environment.ProcessId;
                    // Doubling each single quote keeps the path inside a single-quoted PowerShell
                    // literal, so "C:\a'b\x.exe" becomes "C:\a''b\x.exe".
                    string caminhoSeguro = exeAtual.Replace("'", "''");
                    // Wait-Process blocks until this process has exited, because the executable
                    // cannot be deleted while it is still running.
                    string script = $"Wait-Process -Id {meuPid}; Remove-Item -LiteralPath '{caminhoSeguro}' -Force";

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"{script}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }

                // This process shuts down right after starting the installed launcher. That is
                // also the exit the cleanup script waits for.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // A failure part way through leaves whatever was already created on disk, and the
                // launcher exits.
                MessageBox.Show("Erro instalação: " + ex.Message, "Erro de Instalação", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Uses Dispatcher.Invoke, so it can be called from any thread and returns only after the
        /// UI has been updated. In indeterminate mode the bar's previous Value is left alone and
        /// the percent text is cleared.
        /// </summary>
        private void AtualizarInterface(string titulo, string status, bool indeterminado, double valorBarra = 0)
        {
            Dispatcher.Invoke(() =>
            {
                if (TitleText != null) TitleText.Text = titulo;
                if (StatusTextBlock != null) StatusTextBlock.Text = status;

                if (DownloadProgressBar != null)
                {
                    DownloadProgressBar.IsIndeterminate = indeterminado;
                    if (!indeterminado) DownloadProgressBar.Value = valorBarra;
                }

                if (TimeRemainingText != null)
                    TimeRemainingText.Text = indeterminado ? "" : $"{valorBarra:F0}%";
            });
        }

        private void BtnPular_Click(object sender, RoutedEventArgs e)
        {
            // The ?. handles a click before any download has created a source. Disabling the
            // button makes a single click the only cancel request.
            _ctsDownload?.Cancel();
            BtnPular.IsEnabled = false;
            Narrar("Cancelamento", "Solicitação de cancelamento recebida...");
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while the
            // button is pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private bool ValidarInstalacao(string caminho)
        {
            // The checks are evaluated in order and stop at the first failure, so Directory.Exists
            // and the marker check never see a null path.
            return caminho != null &&
                   Directory.Exists(caminho) &&
                   File.Exists(Path.Combine(caminho, NomeArquivoMarcador));
        }
    }
}
