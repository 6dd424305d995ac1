// STAND-IN do servidor de atualizações (update host) do Launcher: não é o servidor real.
// Serve por HTTP, em 127.0.0.1 e na porta dada, os arquivos de uma pasta (GET). A query string que o
// Launcher acrescenta (?c=..., ts=...&sig=...) é ignorada; arquivo ausente responde 404.
// Ao iniciar, grava em cada pasta de Launcher dada um ns_config.bin que aponta o Launcher para este stand-in.
// Uso: dotnet run --project stubs/UpdateServer -- <pasta> <porta> [<pasta do Launcher> ...]
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Coletor;

namespace UpdateServer
{
    public sealed class UpdateServerHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _raiz;

        public UpdateServerHost(string raiz, int porta)
        {
            _raiz = Path.GetFullPath(raiz);
            _listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
            _listener.Start();
            _ = Task.Run(AtenderAsync);
        }

        private async Task AtenderAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; } // Listener fechado

                try
                {
                    using var resposta = ctx.Response;
                    string caminho = Path.Combine(_raiz, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/'));
                    if (ctx.Request.HttpMethod != "GET" || !File.Exists(caminho))
                    {
                        resposta.StatusCode = 404;
                        continue;
                    }

                    byte[] conteudo = await File.ReadAllBytesAsync(caminho);
                    resposta.ContentLength64 = conteudo.Length;
                    await resposta.OutputStream.WriteAsync(conteudo);
                }
                catch { } // Cliente desconectou no meio da resposta
            }
        }

        public void Dispose() => _listener.Close();

        // O cache do próprio Launcher (lido pelo ConfigService), com os caminhos do seu fallback sob este stand-in.
        public static void ApontarLauncher(string pastaLauncher, int porta)
        {
            string baseUrl = $"http://127.0.0.1:{porta}/updates/";
            var manifesto = new LauncherManifest
            {
                Ambiente = $"Stand-in 127.0.0.1:{porta}",
                UrlConfigColetor = baseUrl + "ColetorVersions/configs/ColetorConfig.json",
                UrlUpdateColetor = baseUrl + "ColetorVersions/",
                UrlUpdateLauncher = baseUrl + "ColetorLaucherVersions/",
                UrlUpdateUpdater = baseUrl + "ColetorLauncherUpdaterVersions/",
            };
            File.WriteAllBytes(Path.Combine(pastaLauncher, "ns_config.bin"), ColetorLegacyCrypto.EncryptForColetor(JsonSerializer.Serialize(manifesto)));
        }

        public static void Main(string[] args)
        {
            int porta = int.Parse(args[1]);
            using var host = new UpdateServerHost(args[0], porta);
            foreach (string pastaLauncher in args[2..])
            {
                ApontarLauncher(pastaLauncher, porta);
                Console.WriteLine($"ns_config.bin gravado em {pastaLauncher}");
            }
            Console.WriteLine($"Servindo {args[0]} em http://127.0.0.1:{porta}/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
