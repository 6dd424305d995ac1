/*
 * Runs self-tests by reflection. It collects the executing assembly's public methods marked with
 * AutoTesteAttribute, creates an instance of each method's declaring type, and invokes the method
 * once per attribute with that attribute's Parametros, comparing the result to ResultadoEsperado.
 * Each case has a ten-second limit and is logged to the console. The method returns true only if
 * every case matches, and returns false at once, skipping the rest, if a type cannot be
 * instantiated.
 */
using Coletor_Launcher.Service.Shared;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Coletor_Launcher.Tests
{
    public static class TestRunnerService
    {
        public static async Task<bool> ExecutarBateriaDeTestes()
        {
            Log("=======================================");
            Log("🚀 INICIANDO DEBUG DE AUTO-TESTES");
            Log("=======================================");

            bool sucessoGeral = true;
            int totalTestes = 0;

            var assembly = Assembly.GetExecutingAssembly();
            // GetMethods without flags returns public instance and static methods, inherited ones
            // included, so a tagged public method on a base class also appears once for each
            // derived type.
            var methodsWithTestes = assembly.GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttributes(typeof(AutoTesteAttribute), false).Any())
                .ToArray();

            Log($"Encontrados {methodsWithTestes.Length} métodos com etiqueta de teste.");

            foreach (var metodo in methodsWithTestes)
            {
                var atributos = metodo.GetCustomAttributes(typeof(AutoTesteAttribute), false).Cast<AutoTesteAttribute>();

                // One instance per method, shared by all of that method's attribute cases; static
                // methods still get an instance.
                object instancia = null;
                Type tipo = metodo.DeclaringType;

                if (tipo == null)
                {
                    Log($"ERRO: Método {metodo.Name} não tem classe declarada.");
                    continue;
                }

                try
                {
                    Log($"Instanciando classe {tipo.Name}...");
                    // Needs a public parameterless constructor; a static or abstract class makes
                    // CreateInstance throw, which ends the whole run.
                    instancia = Activator.CreateInstance(tipo);
                    if (instancia == null) throw new Exception("Activator retornou null.");
                }
                catch (Exception ex)
                {
                    Log($"ERRO FATAL ao instanciar: {ex.Message}");
                    return false;
                }

                foreach (var teste in atributos)
                {
                    totalTestes++;
                    // Null Parametros invokes the method with no arguments.
                    string paramsStr = teste.Parametros != null ? string.Join(", ", teste.Parametros) : "null";
                    Log($"👉 EXECUTANDO: {metodo.Name}({paramsStr})");
                    Log($"   Esperado: {teste.ResultadoEsperado}");

                    try
                    {
                        var taskExecucao = Task.Run<object>(async () =>
                        {
                            // Task<T> has Task as its base type, so both Task and Task<T> returns
                            // are awaited, and the value is read from the runtime type's Result
                            // property.
                            if (metodo.ReturnType == typeof(Task) || metodo.ReturnType.BaseType == typeof(Task))
                            {
                                dynamic dynamicTask = metodo.Invoke(instancia, teste.Parametros);
                                await dynamicTask;
                                PropertyInfo resultProp = dynamicTask.GetType().GetProperty("Result");
                                return resultProp?.GetValue(dynamicTask);
                            }
                            return metodo.Invoke(instancia, teste.Parametros);
                        });

                        // On timeout the case counts as an error, but its task is not cancelled
                        // and keeps running.
                        if (await Task.WhenAny(taskExecucao, Task.Delay(10000)) != taskExecucao)
                        {
                            throw new TimeoutException("TIMEOUT! O teste travou por mais de 10 segundos.");
                        }

                        object resultadoReal = await taskExecucao;

                        // Equals compares boxed values by type as well as value: an expected int 3
                        // against a returned long 3 fails.
                        if ((resultadoReal == null && teste.ResultadoEsperado == null) ||
                            (resultadoReal != null && resultadoReal.Equals(teste.ResultadoEsperado)))
                        {
                            Log("✅ SUCESSO.");
                        }
                        else
                        {
                            Log($"❌ FALHA. Retornou: {resultadoReal ?? "null"}");
                            sucessoGeral = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Desembrulha exceções do reflection
                        string erro = ex.InnerException?.Message ?? ex.Message;
                        Log($"💀 ERRO/CRASH: {erro}");
                        sucessoGeral = false;
                    }
                }
            }

            Log("=======================================");
            Log($"FIM DOS TESTES. Resultado Geral: {(sucessoGeral ? "APROVADO" : "REPROVADO")}");
            Log("=======================================");

            return sucessoGeral;
        }

        /// <summary>
        /// Flushing after each line lets output appear immediately, even if the process ends soon
        /// after.
        /// </summary>
        internal static void Log(string msg)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}");
            Console.Out.Flush();
        }
    }
}
