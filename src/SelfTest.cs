/*
 * Runs a fixed sequence of self-test suites in a per-run temporary folder and reports to the
 * console how many passed; the first exception from any suite ends the run. Agente drives one
 * Agent against the in-memory ServidorTeste, swapping its Responder and the captured flags between
 * steps, so its checks depend on running in order over the same agent, link, request log and print
 * list. Assert throws on a false condition. Reject passes only when its action throws
 * ArgumentException, InvalidDataException or FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalteNix
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Runs every suite in a fresh temporary folder and returns 0, or prints the first failure
        /// and returns 1. Only the NFC-e suite may be left out, where the runtime lacks the type
        /// it makes its certificates with.
        /// </summary>
        internal static int Run()
        {
            // Guid format "N" gives 32 hex digits with no hyphens, so each run gets its own folder
            // and no files are shared with earlier runs.
            string dir = Path.Combine(Path.GetTempPath(), "raltenix-autoteste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Counts finished suites so a failure can report progress; if Paginas fails after the
            // NFC-e suite ran, the output is "4 passed, 1 failed".
            int passed = 0;
            try
            {
                OfflineTest.Run(Path.Combine(dir, "offline"));
                passed++;
                RecuperacaoOfflineTeste.Run(Path.Combine(dir, "recuperacao"), true);
                passed++;
                // Only TypeLoadException is caught. Any other exception from this suite reaches
                // the outer catch and fails the run. A skipped suite does not add to passed, so a
                // full run then reports 5 instead of 6.
                try { NfceContingenciaTeste.Run(null, null); passed++; }
                catch (TypeLoadException err) { Console.WriteLine("NFC-e: suíte não executada neste runtime (" + err.Message + ")."); }
                Agente(Path.Combine(dir, "agente"));
                Console.WriteLine("Agente: vínculo, código inválido, impressão, posse recusada, falha do spooler e revogação aprovados.");
                passed++;
                Paginas();
                Console.WriteLine("Páginas embutidas: contingência preenchida e pedidos offline presentes.");
                passed++;
                // Configuracao and Links share one increment.
                Configuracao(Path.Combine(dir, "config.txt"));
                Links();
                Console.WriteLine("Configuração e endereço do painel: gravação, leitura, recusas e destinos aprovados.");
                passed++;
                Console.WriteLine("autoteste: " + passed + " passed, 0 failed");
                return 0;
            }
            catch (Exception err)
            {
                // Exception.ToString includes the type, the message (which carries the Assert
                // name) and the stack trace.
                Console.WriteLine("FALHOU: " + err);
                Console.WriteLine("autoteste: " + passed + " passed, 1 failed");
                return 1;
            }
        }

        /// <summary>
        /// Stands in for the PRINOREN server: records each route with its body as JSON and
        /// answers through Responder.
        /// </summary>
        sealed class ServidorTeste : IPrintServer
        {
            /// <summary>
            /// Kept in call order; checks read Last() for the most recent route and its serialized
            /// body.
            /// </summary>
            internal readonly List<string> Pedidos = new List<string>();
            /// <summary>
            /// Must be set before the first Post. Agente reassigns it to script each step.
            /// </summary>
            internal Func<string, AgentReply> Responder;
            public AgentReply Post(string endpoint, string route, string credential, object body)
            {
                Pedidos.Add(route + " " + new JavaScriptSerializer().Serialize(body));
                return Responder(route);
            }
        }

        /// <summary>
        /// Builds a version-1 pairing code with a 32-character code field; tests replace that field
        /// or the store id to make other cases.
        /// </summary>
        static string Codigo(string loja)
        {
            return "{\"v\":1,\"endpoint\":\"https://prinoren.test\",\"loja\":\"" + loja + "\",\"codigo\":\"" + new string('a', 32) + "\"}";
        }

        static void Agente(string arquivo)
        {
            var servidor = new ServidorTeste();
            var impressos = new List<byte[]>();
            bool spoolerFalha = false;
            // spoolerFalha is captured by the lambda, so setting the local later makes the next
            // print throw IOException without recording bytes.
            Action<string, byte[]> spool = (impressora, dados) => { if (spoolerFalha) throw new IOException("spooler"); impressos.Add(dados); };
            // Reverses the bytes and ignores the flag; applying it twice returns the input.
            Func<byte[], bool, byte[]> protecao = (dados, proteger) => dados.Reverse().ToArray();
            var padrao = new Config { Printer = "Termica", Width = 80 };
            // Each call builds a fresh Agent over the same file, which shows what state survives a
            // reload from disk.
            Func<Agent> novo = () => new Agent(arquivo, servidor, spool, () => 0, padrao, protecao);
            string credencial = new string('c', 72);
            servidor.Responder = rota => new AgentReply { ok = true, credencial = credencial, loja_id = "loja-a", loja_nome = "Loja A" };

            var agent = novo();
            var link = agent.Pair(Codigo("loja-a"), padrao);
            // Single throws unless exactly one link was stored. The printer comes from padrao and
            // the name from loja_nome.
            var lido = novo().Links.Single();
            Assert(lido.credencial == credencial && lido.impressora == "Termica" && lido.Name == "Loja A", "vínculo gravado e lido de novo");

            // An exception of any other type escapes Reject and fails the whole run.
            Reject(() => agent.Pair("texto solto", padrao), "código que não é JSON");
            Reject(() => agent.Pair(Codigo("loja-a").Replace(new string('a', 32), "abc"), padrao), "código curto");
            servidor.Responder = rota => new AgentReply { ok = true, credencial = "curta", loja_id = "loja-a" };
            // The reply passes other checks but its credential is "curta" instead of the
            // 72-character value above, and pairing must refuse it.
            Reject(() => agent.Pair(Codigo("loja-a"), padrao), "credencial fora do formato");

            var via = new PrintJob { id = "t1", posse = "p1", conteudo = "Pedido 1\nMesa 2", tamanho = 1 };
            bool iniciar = true;
            // consultar always hands out the same job. iniciar succeeds only while iniciar is
            // true, and every other route succeeds.
            servidor.Responder = rota => rota == "/api/print/consultar" ? new AgentReply { ok = true, trabalho = via }
                : new AgentReply { ok = rota != "/api/print/iniciar" || iniciar };
            agent.Tick();
            // The width 80 passed to Ticket matches padrao. After success the link holds no job
            // and reports Conectado.
            Assert(impressos.Count == 1 && impressos[0].SequenceEqual(Agent.Ticket(via.conteudo, 80, null, 1))
                && servidor.Pedidos.Last().StartsWith("/api/print/resultado") && servidor.Pedidos.Last().Contains("\"estado\":\"enviado\"")
                && link.trabalho == null && link.Status == "Conectado", "via recebida impressa e informada");

            iniciar = false;
            agent.Tick();
            // When the claim is refused, nothing prints, no job is kept and no resultado is sent.
            Assert(impressos.Count == 1 && link.trabalho == null && !servidor.Pedidos.Last().StartsWith("/api/print/resultado"), "posse recusada não imprime");

            iniciar = true; spoolerFalha = true;
            agent.Tick();
            // The count stays at 1 because the throwing spool records nothing, and the result is
            // reported as conferir.
            Assert(impressos.Count == 1 && servidor.Pedidos.Last().Contains("\"estado\":\"conferir\""), "falha do spooler pede conferência");

            servidor.Responder = rota => new AgentReply { ok = true, credencial = credencial, loja_id = "prinoren-demo" };
            // Adds a second link so its removal can be checked without touching loja-a.
            var demo = agent.Pair(Codigo("prinoren-demo"), padrao);
            servidor.Responder = rota => new AgentReply { ok = false };
            bool recusou = false;
            // A refused revocation must surface as IOException and leave the link in place.
            try { agent.Unlink(demo); } catch (IOException) { recusou = true; }
            Assert(recusou && agent.Links.Contains(demo), "revogação não confirmada mantém o vínculo");
            servidor.Responder = rota => new AgentReply { ok = true };
            agent.Unlink(demo);
            // The reload must find only loja-a, so the removal was written to disk.
            Assert(servidor.Pedidos.Last().StartsWith("/api/print/desvincular") && novo().Links.Single().loja_id == "loja-a", "desvincular a Demo revoga no servidor");
        }

        static void Paginas()
        {
            string html;
            using (var leitor = new StreamReader(TelaOffline.Html("liberado"))) html = leitor.ReadToEnd();
            // The checks are that no "{{" template markers remain, the reason attribute is present
            // and the image is inlined as a WebP data URI.
            Assert(!html.Contains("{{") && html.Contains("data-motivo=\"liberado\"") && html.Contains("data:image/webp;base64,UklGR"), "página de contingência completa");
            foreach (var pagina in new[] { "novo-pedido-offline.html", "mesas-offline.html", "comanda-offline.html" })
                Assert(typeof(SelfTest).Assembly.GetManifestResourceStream(pagina) != null, "página embutida: " + pagina);
        }

        static void Configuracao(string arquivo)
        {
            // The round trip covers a non-ASCII printer name, width 58 and a letter size.
            new Config { Printer = "Térmica 80", Width = 58, Letra = "grande" }.Save(arquivo);
            var lida = Config.Load(arquivo);
            Assert(lida.Printer == "Térmica 80" && lida.Width == 58 && lida.Letra == "grande", "configuração gravada e lida");
            // Width 70 must be refused on save. Widths 58 and 80 are accepted in these tests.
            Reject(() => new Config { Printer = "Termica", Width = 70 }.Save(arquivo), "largura inválida");
            // Overwrites the saved file so Load meets content it must refuse.
            File.WriteAllText(arquivo, "outro formato\n80\n");
            Reject(() => Config.Load(arquivo), "arquivo inválido");

            // A trailing slash is removed. The rejected list covers plain HTTP, an explicit port,
            // a path and user info.
            Assert(Agent.Endpoint("https://prinoren.test/") == "https://prinoren.test", "endereço HTTPS aceito");
            foreach (var endereco in new[] { "http://prinoren.test", "https://prinoren.test:8443", "https://prinoren.test/admin", "https://usuario@prinoren.test" })
                Reject(() => Agent.Endpoint(endereco), "endereço recusado: " + endereco);
        }

        /// <summary>
        /// The panel window's rules: what loads inside it, what goes to the browser, which
        /// messages act and which frames load.
        /// </summary>
        static void Links()
        {
            // Only HTTPS on the panel host with the default port stays in the panel. A port, plain
            // HTTP or a longer host ending in another domain goes outside. Script, file and
            // unparsable values are blocked.
            Assert(PainelLinks.Para("https://app.prinoren.example/admin/") == PainelLinks.Destino.Painel
                && PainelLinks.Para("https://app.prinoren.example:8443/admin/") == PainelLinks.Destino.Externo
                && PainelLinks.Para("http://app.prinoren.example/") == PainelLinks.Destino.Externo
                && PainelLinks.Para("https://app.prinoren.example.outro.test/") == PainelLinks.Destino.Externo
                && PainelLinks.Para("javascript:alert(1)") == PainelLinks.Destino.Bloqueado
                && PainelLinks.Para("file:///etc/passwd") == PainelLinks.Destino.Bloqueado
                && PainelLinks.Para("não é endereço") == PainelLinks.Destino.Bloqueado, "destinos do painel");
            // A message acts only when it comes from the panel origin and has a known name.
            Assert(PainelLinks.Mensagem("https://app.prinoren.example/admin/", "prinoren:impressora") == PainelLinks.Acao.Impressora
                && PainelLinks.Mensagem("https://app.prinoren.example/admin/", "prinoren:offline") == PainelLinks.Acao.Offline
                && PainelLinks.Mensagem("https://outro.test/", "prinoren:impressora") == PainelLinks.Acao.Nenhuma
                && PainelLinks.Mensagem("https://app.prinoren.example/admin/", "prinoren:outra") == PainelLinks.Acao.Nenhuma, "mensagens só do painel");
            // about:blank and panel-host frames load. Other hosts and data: URLs do not.
            Assert(PainelLinks.Quadro("about:blank") && PainelLinks.Quadro("https://app.prinoren.example/x")
                && !PainelLinks.Quadro("https://outro.test/") && !PainelLinks.Quadro("data:text/html,x"), "quadros permitidos");
        }

        static void Assert(bool condition, string name)
        {
            // The name goes into the message so Run's output shows which check failed.
            if (!condition) throw new Exception("Assert: " + name);
        }

        static void Reject(Action action, string name)
        {
            // If the action returns without throwing, ok stays false and the check fails. Other
            // exception types propagate unchanged.
            bool ok = false;
            try { action(); }
            catch (ArgumentException) { ok = true; }
            catch (InvalidDataException) { ok = true; }
            catch (FormatException) { ok = true; }
            Assert(ok, name);
        }
    }
}
