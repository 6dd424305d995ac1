// STAND-IN do servidor de atualizações (update host) do Launcher: não é o servidor real.
// Serve por HTTP, em 127.0.0.1 e na porta dada, os arquivos de uma pasta (GET). A query string que o
// Launcher acrescenta (?c=..., ts=...&sig=...) é ignorada; arquivo ausente responde 404.
// Uso: dotnet run --project stubs/UpdateServer -- <pasta> <porta>
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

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

        public static void Main(string[] args)
        {
            using var host = new UpdateServerHost(args[0], int.Parse(args[1]));
            Console.WriteLine($"Servindo {args[0]} em http://127.0.0.1:{args[1]}/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
