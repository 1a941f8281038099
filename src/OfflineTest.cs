/*
 * Exercises the offline sales journal end to end through Diario, Sinc and the order-form bridge,
 * and stops at the first failed check by throwing. Run drives three scenario methods, each on its
 * own database file. It then checks store paths, runs a scripted sync session against an in-memory
 * Servidor, and tests crash durability by killing a child process that loops in EnsaioGravar.
 * Several steps reopen the same file with a new Diario to prove that state survives a restart.
 * TestarVendaLocal keeps its pre-migration values in static fields between downgrading the file
 * and reopening it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing.Printing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalteNix
{
    internal static class OfflineTest
    {
        /// <summary>
        /// A false condition throws a plain Exception whose message carries the check's label.
        /// Nothing here catches it, so the first failure ends the whole run and names the scenario.
        /// </summary>
        private static void Assert(bool ok, string nome) { if (!ok) throw new Exception("Assert offline: " + nome); }
        /// <summary>
        /// Builds a minimal counter-sale body: one line of the fixed product with quantity 1 and
        /// one cash payment for the given amount. Every call returns new dictionaries, so a caller
        /// can add keys without affecting other sales.
        /// </summary>
        private static Dictionary<string, object> Venda(int valor)
        {
            return new Dictionary<string, object> {
                { "itens", new[] { new Dictionary<string, object> { { "produto_id", "p-ficticio" }, { "quantidade", 1 } } } },
                { "pagamentos", new[] { new Dictionary<string, object> { { "forma", "dinheiro" }, { "valor", valor } } } }
            };
        }
        /// <summary>
        /// Covers conflict review. Two sales are put in conflict, one with a recovery variant. The
        /// test then checks read-only behaviour without a session, local justification rules,
        /// discard records, resend as a new version, and export of the result.
        /// </summary>
        private static void TestarConflitos(string arquivo)
        {
            using (Diario diario = new Diario(arquivo, false, false))
            {
                // The same dictionary is registered twice below. Both operations therefore carry
                // identical bodies and differ only in their journal ids, and Total must later
                // report the 1000 set here.
                Dictionary<string, object> venda = Venda(10);
                venda["total_local_centavos"] = 1000;
                string recuperavel = diario.Registrar("venda_balcao", venda),
                    bloqueada = diario.Registrar("venda_balcao", venda),
                    primeira;
                string[] original, copia;
                List<ConflitoOffline> fila;
                ConflitoOffline corrigivel, irrecuperavel, natural;
                // Only the first conflict has a code. The erro text becomes Motivo, and the test
                // expects the coded one alone to be resendable.
                diario.Marcar(recuperavel, "conflito", "{\"erro\":\"Preço mudou.\",\"codigo\":\"preco-offline\"}");
                diario.Marcar(bloqueada, "conflito", "{\"erro\":\"Venda divergente.\"}");
                // Columns are read as id, device, version, body and creation time. original keeps
                // the first body so a later check can show that resending left it unchanged.
                original = diario.Q("SELECT id_operacao,dispositivo,versao,corpo,criado_em FROM operacoes WHERE id_operacao=?", recuperavel)[0];
                copia = diario.Q("SELECT id_operacao,dispositivo,versao,corpo,criado_em FROM operacoes WHERE id_operacao=?", bloqueada)[0];
                // Seeds a recovery variant of the blocked sale with the same id and device,
                // version 2, and a body that differs by one trailing space. Conflitos must list it
                // as a separate entry, three in all, while Contar still counts two conflicting
                // operations.
                diario.Q("INSERT INTO conflitos_recuperacao VALUES (?,?,?,?,?)", copia[0], copia[1], 2, copia[3] + " ", copia[4]);
                fila = diario.Conflitos();
                Assert(fila.Count == 3 && diario.Contar("conflito") == 2, "lista fila e variante da recuperação sem contar a mesma venda duas vezes");
                corrigivel = fila.Single(x => x.Id == recuperavel && x.Variante == "");
                irrecuperavel = fila.Single(x => x.Id == bloqueada && x.Variante == "");
                natural = fila.Single(x => x.Variante != "");
                Assert(!natural.PodeReenviar && corrigivel.PodeReenviar && corrigivel.Total == 1000
                    && corrigivel.Motivo == "Preço mudou.", "apenas conflito corrigível pode reenviar");
                Tuple<int, string> aceite = Tuple.Create(200, "{\"ok\":true,\"total_centavos\":1200,\"aceite\":\"" + new string('a', 64) + "\"}");
                Tuple<int, string> sem = Tuple.Create(401, "{\"ok\":false}");
                // A 401 answer means there is no session. Both discard and resend must refuse, and
                // the list must stay at three entries.
                Assert(!diario.DescartarConflito(irrecuperavel, sem) && diario.ReenviarConflito(corrigivel, sem, true) == null
                    && diario.Conflitos().Count == 3, "sem sessão só leitura");
                // JustificativaValida rejects the five-character reason on its own. The discard
                // also fails even though the server answer says ok, so the length rule is applied
                // locally.
                Assert(!Diario.JustificativaValida("curta") && !diario.DescartarConflito(irrecuperavel,
                    Tuple.Create(200, "{\"ok\":true,\"motivo\":\"curta\",\"quem\":\"teste\",\"quando\":\"hoje\"}")),
                    "motivo curto recusado localmente");
                Tuple<int, string> descarte = Tuple.Create(200, "{\"ok\":true,\"motivo\":\"Registro de teste\"," +
                    "\"quem\":\"teste\",\"quando\":\"2026-12-05T12:00:00Z\"}");
                // A valid discard keeps the operation row and the single recovery variant. It only
                // adds a conciliation record of who, when and why, and the motivo is read back
                // here from its third column.
                bool registrado = diario.DescartarConflito(irrecuperavel, descarte) && diario.DescartarConflito(natural, descarte)
                    && diario.Q("SELECT id_operacao FROM operacoes WHERE id_operacao=?", bloqueada).Count == 1
                    && diario.Q("SELECT id_operacao FROM conflitos_recuperacao").Count == 1
                    && diario.Q("SELECT quem,quando,motivo FROM conciliacoes_offline WHERE id_operacao=?", bloqueada)[0][2] == "Registro de teste";
                Assert(registrado, "descarte registra a decisão e preserva as vendas");
                // With the flag false, the accepted response counts only as a preview: no id comes
                // back and nothing is queued.
                Assert(diario.ReenviarConflito(corrigivel, aceite, false) == null && diario.AEnviar().Count == 0, "prévia não é aceite");
                primeira = diario.ReenviarConflito(corrigivel, aceite, true);
                // The real accept queues a new operation with its own id. Its version is 3 because
                // the two registered sales already hold 1 and 2. Accepting again returns null, the
                // list empties, and the original row keeps its body.
                Assert(primeira != null && primeira != recuperavel && diario.AEnviar().Single().versao == 3
                    && diario.ReenviarConflito(corrigivel, aceite, true) == null && diario.Conflitos().Count == 0
                    && diario.Q("SELECT corpo FROM operacoes WHERE id_operacao=?", recuperavel)[0][0] == original[3],
                    "aceite enfileira uma nova versão e mantém original");
                // The sender given here throws if it is ever reached. The result
                // sessao-conciliacao with one pending operation shows that a terminal without a
                // panel session holds the revision in the queue.
                Assert(Sinc.Sincronizar(diario, _ => { throw new Exception("Terminal não pode enviar revisão"); }, true) == "sessao-conciliacao"
                    && diario.Contar("pendente") == 1, "terminal aguarda sessão para enviar revisão sem alterar a fila");
                // The discarded sale is forced back to pendente, yet AEnviar still yields only the
                // revision and PrepararEnvio returns null for it. This shows its conciliation
                // record keeps it out of the queue.
                diario.Marcar(bloqueada, "pendente", null);
                Assert(diario.AEnviar().Single().id == primeira && diario.PrepararEnvio(new OpOffline { id = bloqueada }) == null,
                    "decisão exclui venda descartada da fila restaurada");
                using (Diario destino = new Diario(arquivo + ".destino", false, false))
                {
                    // A fresh random password is used per run. Importing exactly one operation,
                    // the revision, shows that conciliated cases do not come back through the
                    // package.
                    string senha = Guid.NewGuid().ToString("N");
                    Assert(destino.Importar(diario.Exportar(senha), senha) == 1 && destino.AEnviar().Single().id == primeira,
                        "pacote cifrado preserva reenvio e exclui casos já conciliados");
                }
                Console.Error.WriteLine("Conciliação offline: leitura, descarte, aceite e pacote cifrado aprovados.");
            }
        }
        /// <summary>
        /// Walks table orders first through the journal directly, then through the order-form
        /// bridge. Both halves use the same file, and each export is checked by importing it into a
        /// new file.
        /// </summary>
        private static void TestarMesas(string arquivo)
        {
            ProdutoOffline produto = new ProdutoOffline { id = "ficticio", nome = "Produto fictício", preco_centavos = 1500 };
            Dictionary<ProdutoOffline, int> itens = new Dictionary<ProdutoOffline, int> { { produto, 2 } };
            Dictionary<ProdutoOffline, int> vazio = new Dictionary<ProdutoOffline, int>();
            JavaScriptSerializer js = new JavaScriptSerializer();
            string abrir, acrescimo, fechar;
            string senha = Guid.NewGuid().ToString("N");
            byte[] pacote;
            bool recusado, alterou;
            using (Diario d = new Diario(arquivo, false, false))
            {
                // Two tables are used below as 1 and 2. servico_bps 1000 is 1000 basis points, a
                // 10% service charge on table totals.
                CardapioOffline cardapio = new CardapioOffline { ok = true, loja_id = "prinoren-demo", versao = "teste",
                    valido_ate = DateTimeOffset.UtcNow.AddHours(24).ToString("o"),
                    produtos = new[] { produto }, produtos_mesa = new[] { produto }, mesas_qtd = 2, servico_bps = 1000,
                    formas = new[] { new FormaOffline { forma = "pix", nome = "Pix" } } };
                d.GuardarCardapio(js.Serialize(cardapio));
                recusado = false;
                // Adding items to table 1 before it is opened must throw InvalidOperationException
                // and queue nothing.
                try { d.RegistrarVenda(itens, null, false, 1, "itens", 0, null, 0, null); }
                catch (InvalidOperationException) { recusado = true; }
                Assert(recusado && d.AEnviar().Count == 0, "mesa fechada recusa acréscimo");
                abrir = d.RegistrarVenda(vazio, null, false, 1, "abrir", 0, null, 0, null);
                acrescimo = d.RegistrarVenda(itens, null, false, 1, "itens", 0, null, 0, null);
                // The add stores the open operation's id as its dependency in the local table
                // state.
                Assert(object.Equals(d.LerMesa(1)["depende_de"], abrir), "a mesa local registra a dependência");
                // Closing with pix removes the local table. Only the add may leave a slip, and the
                // cash entry must be 3300: two items at 1500 make 3000, plus 10% service of 300.
                fechar = d.RegistrarVenda(vazio, "pix", false, 1, "fechar", 0, null, 0, null);
                Assert(d.LerMesa(1) == null && d.Vias().Single()[0] == acrescimo
                    && d.Q("SELECT valor_centavos FROM caixa_offline WHERE id_operacao=?", fechar).Single()[0] == "3300",
                    "só acréscimo imprime, só fechamento registra pagamento com serviço");
                pacote = d.Exportar(senha);
            }
            using (Diario d = new Diario(arquivo + ".importado", false, false))
            {
                // Import into an empty file must return all three operations in queue order (open,
                // add, close). The close's body must still name the add as its dependency.
                Assert(d.Importar(pacote, senha) == 3, "pacote aceita as três operações de mesa");
                List<OpOffline> fila = d.AEnviar();
                Assert(fila.Select(op => op.id).SequenceEqual(new[] { abrir, acrescimo, fechar })
                    && object.Equals(ConflitoOffline.Ler(fila[2].corpo)["depende_de"], acrescimo),
                    "recuperação mantém sequência e dependências intactas");
            }
            // Reopens the first file, which still holds table 1's three operations. Table 2 is
            // then driven through the bridge with local route requests.
            using (Diario d = new Diario(arquivo, false, false))
            {
                NovoPedidoOfflineForm.VendaLocal pedido = new NovoPedidoOfflineForm.VendaLocal { metodo = "POST", rota = "/api/admin/pdv/mesa/abrir", mesa = "2" };
                recusado = false;
                // With authority 0 the bridge must refuse to open the table. With 1 it opens it
                // and sets alterou.
                try { NovoPedidoOfflineForm.AtenderMesa(d, pedido, 0, out alterou); }
                catch (InvalidOperationException) { recusado = true; }
                Assert(recusado && d.LerMesa(2) == null, "ponte sem autoridade não abre mesa");
                NovoPedidoOfflineForm.AtenderMesa(d, pedido, 1, out alterou);
                Assert(alterou, "ponte abre mesa");
                // Later bridge requests address the table by the local id read from its state,
                // plus the table version the caller believes is current.
                string mesaId = (string)d.LerMesa(2)["mesa_local_id"];
                pedido.id = mesaId;
                pedido.versao_mesa = 1;
                pedido.rota = "/api/admin/pdv/itens";
                pedido.itens = new[] { new NovoPedidoOfflineForm.ItemLocal { id = produto.id, preco_centavos = 1500, quantidade = 1 } };
                NovoPedidoOfflineForm.AtenderMesa(d, pedido, 1, out alterou);
                NovoPedidoOfflineForm.VendaLocal consulta = new NovoPedidoOfflineForm.VendaLocal { metodo = "GET", rota = "/api/admin/pdv/pedido?id=" + mesaId };
                // A GET changes nothing. Its serialized reply must show the product and 1650,
                // which is one item at 1500 plus 10% service.
                string resposta = js.Serialize(NovoPedidoOfflineForm.AtenderMesa(d, consulta, 1, out alterou));
                Assert(!alterou && resposta.Contains("Produto fictício") && resposta.Contains("\"total_centavos\":1650"),
                    "ponte mostra item lançado e total com serviço");
                pedido.rota = "/api/admin/pdv/pagar";
                pedido.forma = "pix";
                recusado = false;
                // Paying with version 1 after items were added is rejected as stale and the table
                // stays open. The cancel below uses version 2.
                try { NovoPedidoOfflineForm.AtenderMesa(d, pedido, 1, out alterou); }
                catch (InvalidOperationException) { recusado = true; }
                Assert(recusado && d.LerMesa(2) != null, "ponte rejeita fechamento com versão antiga");
                pedido.versao_mesa = 2;
                pedido.rota = "/api/admin/pedidos/cancelar";
                pedido.motivo = " ";
                recusado = false;
                // A reason of only a space counts as missing, so the cancel is refused and the
                // table stays open.
                try { NovoPedidoOfflineForm.AtenderMesa(d, pedido, 1, out alterou); }
                catch (InvalidOperationException) { recusado = true; }
                Assert(recusado && d.LerMesa(2) != null, "ponte rejeita cancelamento sem justificativa");
                pedido.motivo = "Ensaio offline fictício";
                NovoPedidoOfflineForm.AtenderMesa(d, pedido, 1, out alterou);
                // The queue holds six operations: open, add and close of table 1, plus open, add
                // and cancel of table 2. The cash table keeps only table 1's payment, because the
                // cancel records none.
                Assert(alterou && d.LerMesa(2) == null && d.AEnviar().Count == 6 && d.Q("SELECT * FROM caixa_offline", new object[0]).Count == 1,
                    "ponte cancela mesa e mantém pagamento apenas do fechamento anterior");
                pacote = d.Exportar(senha);
            }
            // The cancel survives export and import, so table 2 stays closed in the new file.
            using (Diario d = new Diario(arquivo + ".cancelada", false, false))
                Assert(d.Importar(pacote, senha) == 6 && d.LerMesa(2) == null, "pacote preserva cancelamento");
            Console.WriteLine("Mesas offline: dependências, via, pagamento e recuperação aprovados.");
        }
        /// <summary>
        /// Runs the scenarios in a fixed order, each on its own file under dir, then the path
        /// checks, the sync session and three crash rounds. The crash files are reused across
        /// rounds, and leftovers from earlier runs are absorbed through antes.
        /// </summary>
        internal static void Run(string dir)
        {
            TestarMesas(Path.Combine(dir, "mesas.db"));
            TestarVendaLocal(Path.Combine(dir, "migracao.db"));
            TestarConflitos(Path.Combine(dir, "conciliacao.db"));
            string arq = Path.Combine(dir, "offline", "prinoren-demo.db");

            // Caminho por loja + recusa de travessia.
            Assert(Diario.Caminho("prinoren-demo").EndsWith(Path.Combine("Prinoren", "offline", "prinoren-demo.db")), "caminho por loja");
            // A store id holding a relative path segment must throw ArgumentException.
            bool travessia = false;
            try { Diario.Caminho("..\\x"); } catch (ArgumentException) { travessia = true; }
            Assert(travessia, "loja com caminho recusada");

            // --- fila feliz: registrar 2 → enviar → confirmar ---
            Servidor srv = new Servidor();
            string dispositivo;
            // First session on the per-store file. dispositivo is kept to compare after reopening.
            using (Diario d = new Diario(arq, false, false))
            {
                // FalhaHttp builds each request with the token and no session cookie, asserts the
                // request's shape, and always answers 401.
                FalhaHttp falha = new FalhaHttp { rota = new Uri("https://demo.test/api/admin/pdv/sincronizar"), token = new string('a', 72) };
                dispositivo = d.Dispositivo;
                Assert(d.Q("PRAGMA journal_mode", new object[0])[0][0] == "wal" && d.Q("PRAGMA synchronous", new object[0])[0][0] == "2", "WAL e synchronous=FULL");
                string a1 = d.Registrar("venda_balcao", Venda(30));
                string a2 = d.Registrar("venda_balcao", Venda(15));
                // Registration order sets versions, so the second pending operation has version 2.
                Assert(d.Contar("pendente") == 2 && d.AEnviar()[1].versao == 2, "2 pendentes em ordem de versão");
                // With the terminal flag set and a sender that always gets 401, the result is
                // terminal and both sales stay pending or sent.
                Assert(Sinc.Sincronizar(d, falha.Enviar, true) == "terminal" && d.Contar("pendente,enviada") == 2, "vínculo recusado preserva vendas");
                // When both a panel cookie and a token are given, the request carries the cookie
                // and no Authorization header.
                using (HttpRequestMessage vinculado = Sinc.PedidoHttp(falha.rota, "sessao=ficticia", "{}", falha.token))
                    Assert(vinculado.Headers.Authorization == null && vinculado.Headers.Contains("Cookie"), "sessão do painel tem prioridade");
                // cair makes Receber throw before recording anything, so there is no effect and
                // sync reports internet.
                srv.modo = "cair";
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "internet"
                    && srv.efeitos == 0 && d.Contar("pendente,enviada") == 2, "offline mantém pendências");
                // Receber returns a non-zero status before reading the body, so nothing is
                // applied. 401 and 302 come with a login page and both mean an expired session,
                // while 403 means no authorization.
                srv.modo = ""; srv.status = 401;
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "sessao", "401 = sessão expirada");
                srv.status = 302;
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "sessao", "redirecionamento = sessão expirada");
                srv.status = 403;
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "autorizacao", "403 = sem autorização");
                srv.status = 500;
                // 500 and 501 get a JSON error body and classify as d1. 502 gets the login page
                // and classifies as servidor, so the body decides along with the code.
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "d1", "500 com JSON = D1/servidor por dentro");
                srv.status = 502;
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "servidor", "502 sem JSON = servidor indisponível");
                // A 200 with HTML counts as an expired session, a 400 with JSON as a conflict, and
                // a 429 with an empty body as a server problem.
                Assert(Sinc.Classificar(200, "<html>", false) == "sessao"
                    && Sinc.Classificar(400, "{}", false) == "conflito"
                    && Sinc.Classificar(429, "", false) == "servidor", "classificação");
                // Back to 0 so Receber processes bodies again.
                srv.status = 0;
                Assert(srv.efeitos == 0 && d.Contar("pendente,enviada") == 2, "falhas não geram efeito nem perda");
                // resposta perdida: servidor recebe venda A e a aplica; cliente não recebe
                srv.modo = "perder";
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "internet" && srv.efeitos == 1
                    && d.Q("SELECT estado FROM operacoes WHERE id_operacao=?", a1)[0][0] == "enviada", "resposta perdida fica enviada");
                // volta o sinal → B vai sozinha
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "online" && srv.efeitos == 2 && d.Contar("confirmada") == 2,
                    "volta ao online e confirma tudo, 1 efeito por venda");
                Assert(Sinc.Resumo(d, "online").Contains("0 pendente(s)") && d.UltimaSincronizacao() != "nunca", "resumo na janela");
                // reenvio não duplica
                string corpoA = d.Q("SELECT corpo FROM operacoes WHERE id_operacao=?", a2)[0][0];
                // Replays a2's body five times straight into Receber. Only the status code is
                // classified, and each identical body returns 200 as a repeat without a new
                // effect.
                for (int i = 0; i < 5; i++) Assert(Sinc.Classificar(srv.Receber(corpoA).Item1, "{\"ok\":true}", false) == "confirmada", "reenvio " + i);
                Assert(srv.efeitos == 2, "5 reenvios, nenhum efeito novo");
                // conflito: mesmo id com corpo divergente
                string a3 = d.Registrar("venda_balcao", Venda(10));
                d.Registrar("venda_balcao", Venda(12));
                // Replacing what the server holds for a3 turns its arrival into a body mismatch,
                // answered 409. The other sale still confirms, leaving one conflict, three
                // confirmed and three effects.
                srv.recebidas[a3] = "outro corpo";
                Assert(Sinc.Sincronizar(d, srv.Receber, false) == "online" && d.Contar("conflito") == 1
                    && d.Contar("confirmada") == 3 && srv.efeitos == 3, "conflito marcado, demais seguem");
            }
            // reabrir em seguida: dispositivo persistente, estado mantido
            using (Diario d = new Diario(arq, false, false))
                Assert(d.Dispositivo == dispositivo && d.Contar("confirmada") == 3, "reabrir mantém dispositivo e estado");

            // --- crash de verdade: em 3 rodadas, o processo que grava em outro banco é morto no meio da gravação. ---
            string exe = typeof(OfflineTest).Assembly.Location;
            // The child is this same assembly started with --ensaio-gravar. It writes to crash.db
            // and logs each id to crash.txt.
            string ensaio = Path.Combine(dir, "crash.db"), log = Path.Combine(dir, "crash.txt");
            Random espera = new Random();
            // All three rounds share one database and one log, so rows and lines accumulate. antes
            // is the log length before the current round.
            for (int escolhido = 0; escolhido < 3; escolhido++)
            {
                int antes = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                ProcessStartInfo si = new ProcessStartInfo(exe, "--ensaio-gravar \"" + ensaio + "\" \"" + log + "\"")
                { UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(si))
                {
                    Stopwatch limite = Stopwatch.StartNew();
                    while ((!File.Exists(log) || Linhas(log).Length < antes + 20 + espera.Next(30)) && limite.ElapsedMilliseconds < 30000 && !p.HasExited) Thread.Sleep(5);
                    Assert(!p.HasExited, "ensaio gravando");
                    // Kill stops the child mid-loop, possibly inside a write. WaitForExit makes
                    // sure it has ended before the database is reopened.
                    p.Kill(); p.WaitForExit();
                }
                // Only complete 36-character lines count as confirmed ids. A partly written last
                // line is shorter and is dropped.
                string[] ids = Linhas(log).Where(l => l.Length == 36).ToArray();
                using (Diario d = new Diario(ensaio, false, false))
                {
                    // Reopening after the kill must leave a database whose integrity_check reports
                    // ok.
                    Assert(d.Q("PRAGMA integrity_check", new object[0])[0][0] == "ok", "banco íntegro após processo morto");
                    string[] reg = d.Q("SELECT id_operacao FROM operacoes", new object[0]).Select(l => l[0]).ToArray();
                    HashSet<string> no_banco = new HashSet<string>(reg);
                    // Every logged id must be in the table, because the child logs an id only
                    // after Registrar has returned.
                    Assert(ids.Length >= antes + 20 && ids.All(no_banco.Contains), "nada confirmado sumiu (rodada " + escolhido + ")");
                    // Each killed child may have stored one sale it never logged, so after round n
                    // (counted from 0) up to n+1 extra rows are allowed. For example, round 2
                    // allows 3.
                    Assert(reg.Length <= ids.Length + escolhido + 1, "no máximo 1 gravada sem aviso por processo morto");
                }
            }
        }
        /// <summary>
        /// Checks migration of a first-version file, expired-menu refusal, rollback when the cash
        /// step fails, authority versions, menu invalidation across restarts, and slip printing
        /// with failure, uncertainty and reprint.
        /// </summary>
        private static void TestarVendaLocal(string arq)
        {
            // Registers one pending sale and keeps its id, the device and its body. It then
            // rebuilds operacoes with first-version columns only, drops the newer tables and sets
            // user_version to 1, so the next open must migrate the file.
            using (Diario d = new Diario(arq, false, false)) { string a = d.Registrar("venda_balcao", Venda(12)), b = d.Dispositivo, c = d.AEnviar()[0].corpo;
                d.Q("CREATE TABLE operacoes_v1 (id_operacao TEXT PRIMARY KEY, versao INTEGER NOT NULL UNIQUE, tipo TEXT NOT NULL, corpo TEXT NOT NULL, estado TEXT NOT NULL, resposta TEXT, criado_em TEXT NOT NULL, atualizado_em TEXT NOT NULL)");
                d.Q("INSERT INTO operacoes_v1 SELECT id_operacao, versao, tipo, corpo, estado, resposta, criado_em, atualizado_em FROM operacoes");
                d.Q("DROP TABLE operacoes"); d.Q("ALTER TABLE operacoes_v1 RENAME TO operacoes"); d.Q("DROP TABLE cardapio_offline"); d.Q("DROP TABLE impressoes_offline"); d.Q("DROP TABLE caixa_offline"); d.Q("PRAGMA user_version=1");
                anterior = a; dispositivoAnterior = b; corpoAnterior = c; }
            ProdutoOffline produto = new ProdutoOffline { id = "p-ficticio", nome = "Produto fictício", preco_centavos = 1200 };
            Dictionary<ProdutoOffline, int> carrinho = new Dictionary<ProdutoOffline, int> { { produto, 2 } };
            CardapioOffline cardapio = new CardapioOffline { ok = true, loja_id = "prinoren-demo", versao = "teste", valido_ate = DateTimeOffset.UtcNow.AddHours(24).ToString("o"),
                produtos = new[] { produto }, formas = new[] { new FormaOffline { forma = "dinheiro", nome = "Dinheiro" } } };
            JavaScriptSerializer js = new JavaScriptSerializer();
            string nova;
            using (Diario d = new Diario(arq, false, false))
            {
                OpOffline preservada = d.AEnviar().Single();
                // Migration from 1 to 4 must keep the device, and keep the pending sale with the
                // same id, the same body and version 1.
                Assert(d.Q("PRAGMA user_version", new object[0])[0][0] == "4" && d.Dispositivo == dispositivoAnterior
                    && preservada.id == anterior && preservada.corpo == corpoAnterior && preservada.versao == 1, "migração 1 → 4 preserva a pendência");
                d.GuardarCardapio(js.Serialize(cardapio));
                string valido = cardapio.valido_ate;
                // Writes a copy valid until an hour ago into both the body and the valido_ate
                // column, bypassing GuardarCardapio.
                cardapio.valido_ate = DateTimeOffset.UtcNow.AddHours(-1).ToString("o");
                d.Q("UPDATE cardapio_offline SET corpo=?, valido_ate=?", js.Serialize(cardapio), cardapio.valido_ate);
                // RegistrarVenda must refuse with a message containing vencido, and the queue must
                // still hold only the migrated sale.
                bool vencido = false; try { d.RegistrarVenda(carrinho, "dinheiro", false, 0, null, 0, null, 0, null); }
                catch (InvalidOperationException e) { vencido = e.Message.Contains("vencido"); }
                Assert(vencido && d.AEnviar().Count == 1, "cópia vencida bloqueia gravação");
                cardapio.valido_ate = valido;
                d.GuardarCardapio(js.Serialize(cardapio));
                // The trigger aborts every insert into caixa_offline. The sale must then surface
                // as an IOException carrying the trigger text, with neither the operation nor the
                // print intent left behind.
                d.Q("CREATE TRIGGER falha_caixa BEFORE INSERT ON caixa_offline BEGIN SELECT RAISE(ABORT, 'falha ficticia'); END");
                bool travada = false; try { d.RegistrarVenda(carrinho, "dinheiro", false, 0, null, 0, null, 0, null); }
                catch (IOException e) { travada = e.Message.Contains("falha ficticia"); }
                Assert(travada && d.AEnviar().Count == 1 && d.Q("SELECT * FROM impressoes_offline", new object[0]).Count == 0,
                    "falha no caixa desfaz venda e intenção");
                d.Q("DROP TRIGGER falha_caixa");
                // Stores authority version 7 for one terminal; the sale below is recorded with it.
                d.GuardarAutoridade("terminal-ficticio", 7);
                nova = d.RegistrarVenda(carrinho, "dinheiro", false, 0, null, d.Autoridade("terminal-ficticio"), null, 0, null);
            }
            using (Diario d = new Diario(arq, false, false))
            {
                // After reopening, the new sale is second in the queue, its print intent is
                // pendente, and its cash entry is 2400 (two at 1200). The stored menu must still
                // be readable.
                Assert(d.AEnviar().Count == 2 && d.AEnviar()[1].id == nova
                    && d.Q("SELECT estado FROM impressoes_offline WHERE id_operacao=?", nova).Single()[0] == "pendente"
                    && d.Q("SELECT valor_centavos FROM caixa_offline WHERE id_operacao=?", nova).Single()[0] == "2400"
                    && d.LerCardapio().produtos.Single().id == produto.id,
                    "venda, intenção, caixa e cópia persistem após reabrir");
                // Autoridade returns 0 for an unknown terminal. The 7 stored earlier was also
                // written into the sale body as versao_autoridade.
                Assert(d.Autoridade("terminal-ficticio") == 7 && d.Autoridade("outro-terminal") == 0
                    && Convert.ToInt64(ConflitoOffline.Ler(d.AEnviar()[1].corpo)["versao_autoridade"]) == 7,
                    "a versão é gravada na venda e fica vinculada ao terminal após reiniciar");
                d.InvalidarCardapio();
            }
            using (Diario d = new Diario(arq, false, false))
            {
                // The invalidation made before the restart must still block, with no readable
                // menu. Storing a valid copy must clear it.
                Assert(d.SessaoOfflineInvalidada() && d.LerCardapio() == null, "sessão inválida continua bloqueada após reiniciar");
                d.GuardarCardapio(js.Serialize(cardapio)); Assert(!d.SessaoOfflineInvalidada(), "nova cópia válida limpa o bloqueio anterior");
                ShopLink vinculo = new ShopLink { loja_id = "prinoren-demo", impressora = "Térmica fictícia", papel = 58, letra = "grande" };
                // Counting sender that checks the printer name and two fixed bytes of each slip.
                // While a slip is being sent, it also checks that the via is already incerta and
                // the body already carries via_local.
                int envios = 0; Action<string, byte[]> enviar = (nome, bytes) => {
                    envios++; Assert(nome == vinculo.impressora && bytes[7] == 0x11 && bytes[bytes.Length - 2] == 0x56, "destino e ESC/POS com letra grande");
                    // Skips the first 18 and the last 3 bytes and decodes the rest as code page
                    // 850 text.
                    string texto = Encoding.GetEncoding(850).GetString(bytes, 18, bytes.Length - 21);
                    // The slip must show OFFLINE with the via code, wrap the product name after
                    // "2x Produto", and keep every line at 16 characters or fewer.
                    Assert(texto.Contains("OFFLINE " + Diario.CodigoVia(nova)) && texto.Contains("2x Produto\nfictício")
                        && texto.Split('\n').All(l => l.Length <= 16),
                        "comanda local identificada e largura de 58 mm");
                    Assert(d.Vias().Single()[1] == "incerta" && d.AEnviar()[1].corpo.Contains("via_local"),
                        "intenção reservada antes do spool");
                };
                // A link for another store must send nothing and leave the via pendente.
                vinculo.loja_id = "outra-loja";
                d.ImprimirVias(vinculo, enviar, null);
                Assert(envios == 0 && d.Vias().Single()[1] == "pendente", "impressão exclusiva da Demo");
                vinculo.loja_id = "prinoren-demo";
                // ImpressaoNaoEnviada is a definite failure. The via becomes falhou with the
                // message in column 3, and via_local leaves the body.
                d.ImprimirVias(vinculo, (nome, bytes) => { throw new ImpressaoNaoEnviada("Impressora desligada"); }, null);
                Assert(d.Vias().Single()[1] == "falhou" && d.Vias().Single()[3] == "Impressora desligada" && !d.AEnviar()[1].corpo.Contains("via_local"),
                    "falha definitiva preservada e permite fila do servidor");
                // Any other exception, here an IOException, makes the outcome unknown: the via and
                // the body both record incerta.
                d.ImprimirVias(vinculo, (nome, bytes) => { throw new IOException("Resultado desconhecido"); }, null);
                Assert(d.Vias().Single()[1] == "incerta" && d.AEnviar()[1].corpo.Contains("incerta"), "resultado incerto preservado");
                // A second Diario on the same file acts as a restart while d stays open.
                using (Diario reiniciar = new Diario(arq, false, false))
                {
                    // An automatic pass skips an incerta via. Naming nova forces a manual reprint,
                    // which marks it impressa with a time in column 2, and a later automatic pass
                    // does not send it again.
                    reiniciar.ImprimirVias(vinculo, enviar, null); Assert(envios == 0, "reinício não repete envio incerto");
                    reiniciar.ImprimirVias(vinculo, enviar, nova);
                    reiniciar.ImprimirVias(vinculo, enviar, null);
                    Assert(envios == 1 && reiniciar.Vias().Single()[1] == "impressa" && reiniciar.Vias().Single()[2] != null, "reimpressão manual grava data e não repete automaticamente");
                    // The body prepared for sending must already say impressa. A later failed
                    // manual reprint must leave that body unchanged.
                    string preparada = reiniciar.PrepararEnvio(reiniciar.AEnviar()[1]);
                    reiniciar.ImprimirVias(vinculo, (nome, bytes) => { throw new IOException("Resultado desconhecido"); }, nova);
                    Assert(preparada.Contains("impressa") && preparada == reiniciar.AEnviar()[1].corpo, "reimpressão mantém corpo já enviado");
                }
                // A new sale fails definitively once and is then picked up by the next automatic
                // pass. The counting lambda here brings envios to 2.
                string outra = d.RegistrarVenda(carrinho, "dinheiro", false, 0, null, 0, null, 0, null);
                d.ImprimirVias(vinculo, (nome, bytes) => { throw new ImpressaoNaoEnviada("Impressora desligada"); }, null);
                d.ImprimirVias(vinculo, (nome, bytes) => envios++, null);
                Assert(d.Vias().Single(v => v[0] == outra)[1] == "impressa" && envios == 2, "via com falha é retomada quando a impressora volta");
            }
            Console.WriteLine("Comanda offline: ESC/POS simulado, falha, incerteza e reimpressão aprovados.");
            Console.WriteLine("Venda offline: migração, validade, rollback e reabertura aprovados.");
        }
        /// <summary>
        /// Carry the pre-migration id, device and body from the block that downgrades the file to
        /// the block that reopens it.
        /// </summary>
        private static string anterior, dispositivoAnterior, corpoAnterior;
        /// <summary>
        /// In-memory server that applies each id_operacao at most once. It counts applied sales in
        /// efeitos and can simulate a dead network, a fixed status code or a lost reply.
        /// </summary>
        private sealed class Servidor
        {
            internal readonly Dictionary<string, string> recebidas = new Dictionary<string, string>();
            internal string modo = ""; internal int status, efeitos;

            /// <summary>
            /// Order matters: network loss, then forced status, then the duplicate check, then the
            /// lost-reply case, so only a new id with status 0 ever counts as an effect.
            /// </summary>
            internal Tuple<int, string> Receber(string corpo)
            {
                if (modo == "cair") throw new HttpRequestException("sem rede (simulado)");
                if (status != 0)
                    return Tuple.Create(status, status >= 500 && status < 502 ? "{\"ok\":false,\"erro\":\"Erro interno.\"}" : "<html>login</html>");
                string id = (string)new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(corpo)["id_operacao"];
                string dado;
                // A known id with the identical body is a repeat answered 200. A different body
                // under the same id is a conflict answered 409.
                if (recebidas.TryGetValue(id, out dado)) return dado == corpo ? Tuple.Create(200, "{\"ok\":true,\"repetida\":true}") : Tuple.Create(409, "{\"ok\":false,\"conflito\":true}");
                recebidas[id] = corpo; efeitos++;
                // Records and counts first, then throws, so the sale is applied even though the
                // caller sees a network error. modo resets, so only one reply is lost.
                if (modo == "perder") { modo = ""; throw new HttpRequestException("resposta perdida (simulado)"); }
                return Tuple.Create(200, "{\"ok\":true,\"numero\":" + efeitos + "}");
            }
        }
        /// <summary>
        /// Sender for the terminal path: it builds the request without a session cookie and checks
        /// for a Bearer header with the token, no cookie, and POST.
        /// </summary>
        private sealed class FalhaHttp
        {
            internal Uri rota;
            internal string token;
            internal Tuple<int, string> Enviar(string dadosEnvio)
            {
                using (HttpRequestMessage pedido = Sinc.PedidoHttp(rota, null, dadosEnvio, token))
                {
                    Assert(pedido.Headers.Authorization.Scheme == "Bearer" && pedido.Headers.Authorization.Parameter == token && !pedido.Headers.Contains("Cookie") && pedido.Method == HttpMethod.Post, "envio sem painel usa vínculo");
                    return Tuple.Create(401, "{\"ok\":false}");
                }
            }
        }

        /// <summary>
        /// Opens with ReadWrite and Delete sharing so the log can be read while the child still has
        /// it open. Empty pieces are dropped before Trim, so a leftover carriage return can become
        /// an empty entry, which the 36-character filter later discards.
        /// </summary>
        private static string[] Linhas(string arq) { using (FileStream f = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (StreamReader r = new StreamReader(f)) return r.ReadToEnd().Split('\n').Where(l => l.Length > 0).Select(l => l.Trim()).ToArray(); }
        /// <summary>
        /// Loops forever, registering one sale per pass and writing its id only after Registrar
        /// returns. Each id is flushed at once, so a logged id always means a stored sale. The
        /// method never returns normally and ends when Run kills the process.
        /// </summary>
        internal static int EnsaioGravar(string arq, string log)
        {
            using (Diario d = new Diario(arq, false, false))
            using (StreamWriter w = new StreamWriter(new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)))
                for (int i = 0; ; i++) { w.WriteLine(d.Registrar("venda_balcao", Venda(i + 1))); w.Flush(); }
        }
    }
}
