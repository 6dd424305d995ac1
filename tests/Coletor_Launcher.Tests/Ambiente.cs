/*
 * Shared setup for the tests. A collection fixture starts UpdateServerHost on a free loopback
 * port, serving a fresh temp folder. Helpers write the Launcher's ns_config.bin beside the test
 * assembly and reload ConfigService, and others build temp folders, in-memory zips and a
 * synchronous progress sink. Tests in the "Configuração" collection share one server, and a file
 * placed with Servir is served at BaseUrl plus the same relative path. The cache file is shared by
 * the whole process and ConfigService is reloaded from it, so tests run one at a time across the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Shared;
using UpdateServer;
using Xunit;

// O log e o ns_config.bin ficam ao lado do assembly e valem para o processo inteiro.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Coletor_Launcher.Tests
{
    [CollectionDefinition("Configuração")]
    public class ColecaoConfiguracao : ICollectionFixture<ServidorDeTeste> { }

    // Árvore de publicação numa pasta temporária, servida pelo stand-in do update host.
    public sealed class ServidorDeTeste : IDisposable
    {
        public static readonly string CaminhoCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ns_config.bin");

        public string Raiz { get; } = Pasta.Nova();
        public string BaseUrl { get; }
        private readonly int _porta;
        private readonly UpdateServerHost _host;

        public ServidorDeTeste()
        {
            // Binding port 0 makes the OS choose a free port; the listener is stopped at once so
            // UpdateServerHost can bind that same port number.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            _porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();

            BaseUrl = $"http://127.0.0.1:{_porta}/";
            _host = new UpdateServerHost(Raiz, _porta);
        }

        // A configuração do próprio Launcher aponta para o stand-in.
        public void ApontarLauncher()
        {
            // ApontarLauncher writes ns_config.bin into the assembly folder; Reload makes
            // ConfigService.Current reflect that file instead of whatever it loaded before.
            UpdateServerHost.ApontarLauncher(AppDomain.CurrentDomain.BaseDirectory, _porta);
            ConfigService.Reload();
        }

        public static void GravarCache(string json)
        {
            File.WriteAllBytes(CaminhoCache, ColetorLegacyCrypto.EncryptForColetor(json));
            ConfigService.Reload();
        }

        public string Servir(string caminho, object conteudo)
        {
            string destino = Path.Combine(Raiz, caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            if (conteudo is byte[] bytes) File.WriteAllBytes(destino, bytes);
            else File.WriteAllText(destino, conteudo as string ?? JsonSerializer.Serialize(conteudo));
            return BaseUrl + caminho;
        }

        public void Dispose()
        {
            _host.Dispose();
            // Recursive delete also removes every file placed with Servir.
            Directory.Delete(Raiz, true);
        }
    }

    public static class Pasta
    {
        public static string Nova()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "ColetorTeste_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>
        /// Each key becomes an entry name exactly as given, including names with ".." segments;
        /// ToArray runs only after the archive's using block closes, so the finished archive is in
        /// the stream.
        /// </summary>
        public static byte[] Zip(Dictionary<string, string> arquivos)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                foreach (var (nome, texto) in arquivos)
                {
                    using var sw = new StreamWriter(zip.CreateEntry(nome).Open());
                    sw.Write(texto);
                }
            }
            return ms.ToArray();
        }
    }

    // Progress<T> publica de forma assíncrona; este guarda cada valor na hora.
    public sealed class ProgressoSincrono : IProgress<double>
    {
        /// <summary>
        /// Values are kept in the order Report was called, available as soon as the awaited call
        /// returns.
        /// </summary>
        public List<double> Valores { get; } = new List<double>();
        public void Report(double valor) => Valores.Add(valor);
    }
}
