/*
 * Keeps a sales terminal's offline work in a local SQLite file through one class, Diario, whose
 * writable constructor checks integrity, switches to WAL and migrates the schema before any other
 * call. Sales and table actions become JSON bodies in operacoes, numbered per device, with kitchen
 * tickets in impressoes_offline and payments in caixa_offline; a sync caller lists them with
 * AEnviar, reserves each with PrepararEnvio and records the outcome with Marcar. Every multi-step
 * write runs inside Transacao, and any operation with a row in conciliacoes_offline drops out of
 * every queue. Damaged databases are moved into preserved folders and backups are protected with
 * DPAPI and rotated. Restaurar, ImportarPreservado and Importar merge unsent rows back through
 * ImportarLinhas, which turns mismatching copies into conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalteNix
{
    /// <summary>
    /// Owns one open SQLite connection. Every read and write goes through Q, and multi-statement
    /// changes go through Transacao so another process sharing the file waits instead of
    /// interleaving. Dispose releases the handle; the static helpers open short-lived instances of
    /// their own.
    /// </summary>
    internal sealed class Diario : IDisposable
    {
        /// <summary>
        /// Store id that menus, printer links and exported packages must carry; anything else is
        /// rejected.
        /// </summary>
        internal const string LojaPiloto = "prinoren-demo";
        private const string TiposMesa = "('mesa_abrir','mesa_itens','mesa_fechar','mesa_cancelar')";
        // Atendimentos concluídos não exigem reenvio nem entram no histórico da mesa.
        private const string SemConciliacao = "NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')";
        // Única lista de estados que avisam sobre algo a enviar. Se um estado
        // for criado, lembrete e contagem mudam juntos.
        private const string Pendencias = "estado IN ('pendente','enviada','conflito')";
        /// <summary>
        /// Number of newest backup files kept in each folder; older ones are deleted after every
        /// write.
        /// </summary>
        private const int CopiasMantidas = 7;
        /// <summary>
        /// On a day that already has a backup, automatic backups after a sale run only at the first
        /// operation and every tenth; see Backup.
        /// </summary>
        private const int VendasPorBackup = 10;
        /// <summary>
        /// Prefix of local keys that track a preserved folder: the key is this prefix plus the
        /// folder path, and the value is 'pendente' or 'revisado'.
        /// </summary>
        private const string Preservado = "preservado:";
        private const string AvisoPreservado = "Há um banco preservado com possíveis vendas não enviadas";
        /// <summary>
        /// Native connection handle. Dispose sets it to zero, so a second Dispose does nothing.
        /// </summary>
        private nint db;
        /// <summary>
        /// Identity made of 'win-' plus 32 hex digits, created once per database file and stamped
        /// on every operation it numbers.
        /// </summary>
        internal readonly string Dispositivo;
        /// <summary>
        /// Serialises the first-open check across instances in this process, so only one of them
        /// runs the full integrity_check.
        /// </summary>
        private static readonly object TravaVerificacao = new object();
        /// <summary>
        /// Backup names begin with the database file name followed by a UTC timestamp suffix, so an
        /// ordinal descending sort puts the newest first. A missing folder yields an empty array.
        /// </summary>
        private static string[] ListarCopias(string arquivo, string pasta)
        { return Directory.Exists(pasta) ? Directory.GetFiles(pasta, Path.GetFileName(arquivo) + "-*.dpapi")
            .OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal).ToArray() : new string[0]; }
        /// <summary>
        /// An unreachable or forbidden extra folder counts as having no copies, so restore can
        /// still use the local backup folder.
        /// </summary>
        private static string[] ListarCopiasExtra(string arquivo)
        { try { return ListarCopias(arquivo, PastaDasCopiasExtras(PastaExtra(arquivo))); } catch (IOException) { return new string[0]; } catch (UnauthorizedAccessException) { return new string[0]; } }
        /// <summary>
        /// Builds the database path for a store under the user's local application data folder.
        /// </summary>
        internal static string Caminho(string loja)
        {
            // The store name becomes a file name, so only 1 to 60 lowercase letters, digits and
            // hyphens pass. Null is treated as empty and fails.
            if (!Regex.IsMatch(loja ?? "", "^[a-z0-9-]{1,60}$")) throw new ArgumentException("Loja inválida.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prinoren", "offline", loja + ".db");
        }

        /// <summary>
        /// Set after the first successful check in this process; later opens settle for
        /// quick_check.
        /// </summary>
        private static bool processoVerificado;
        internal string VerificacaoAbertura { get; private set; }
        // Somente leitura não altera marcador, esquema, dispositivo,
        // WAL nem qualquer outro estado.
        internal Diario(string arquivo, bool verificarTudo = false, bool somenteLeitura = false)
        {
            // A writable open creates the folder, checks integrity, requires WAL with full sync
            // and migrates the schema to version 4. A corrupt file is moved into a preserved
            // folder and BancoOfflineCorrompido is thrown.
            if (!somenteLeitura) Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            // When the file is gone but a preserved folder exists, creating an empty database here
            // would hide unsent sales. The open therefore fails as corrupt until ComecarBancoNovo
            // or Restaurar puts a database in place.
            if (!somenteLeitura && !File.Exists(arquivo) && TemBancoPreservado(arquivo)) throw new BancoOfflineCorrompido();
            // 1 = somente leitura; 6 = leitura, escrita e criação; 65536 = mutex completo.
            if (Sqlite.sqlite3_open_v2(System.Text.Encoding.UTF8.GetBytes(arquivo + "\0"), out db,
                (somenteLeitura ? 1 : 6) | 65536, IntPtr.Zero) != 0)
            { string erro = Erro(); Dispose(); throw new IOException("Banco offline: " + erro); }
            // From here on, any failure closes the handle; the catch below turns corruption into
            // preservation.
            try
            {
                // A statement waits up to 5 seconds on another connection's lock before failing as
                // busy.
                Sqlite.sqlite3_busy_timeout(db, 5000);
                // Read-only instances stop here. They can read copies of damaged or foreign files
                // without running checks, migrations or WAL changes.
                if (somenteLeitura) return;
                bool lockTaken = false;
                // Example: the first writable open in a process runs integrity_check and then sets
                // the flag, and a later open without verificarTudo runs quick_check. A failed
                // check throws before the flag is set, so the next open repeats the full check.
                try { Monitor.Enter(TravaVerificacao, ref lockTaken); VerificacaoAbertura = verificarTudo || !processoVerificado ? "integrity_check" : "quick_check"; VerificarIntegridade(VerificacaoAbertura); processoVerificado = true; }
                finally { if (lockTaken) Monitor.Exit(TravaVerificacao); }
                if (Q("PRAGMA journal_mode=WAL")[0][0] != "wal") throw new IOException("Banco offline sem WAL.");
                // With FULL, each commit waits for the disk, so a sale already acknowledged
                // survives a power loss.
                Q("PRAGMA synchronous=FULL");
                // Migração, identidade do aparelho e migração de recuperação abrem
                // uma única transação. Assim, o segundo processo nunca pode ver um
                // arquivo com dispositivo novo e itens de recuperação ainda ausentes.
                Transacao(() => {
                    // Brings versions 0 to 3 forward; version 4 returns at once.
                    Migrar();
                    // INSERT OR IGNORE keeps an existing identity, so a new GUID is stored only
                    // for a new file. Restored copies receive a fresh one in Restaurar.
                    Q("INSERT OR IGNORE INTO local (chave, valor) VALUES ('dispositivo', ?)", "win-" + Guid.NewGuid().ToString("N"));
                    // Creates the recovery and reconciliation tables and, from version 3 on,
                    // rebuilds operacoes with numbering per device.
                    MigrarRecuperacao();
                    // Só bancos do formato intermediário de recuperação chegam aqui.
                    if (Q("PRAGMA user_version")[0][0] == "3")
                    {
                        // Version 3 files lack the ticket text, print time and reason columns that
                        // Vias and ImprimirVias read. Adding them and moving to version 4 inside
                        // this transaction makes the step run once.
                        Q("ALTER TABLE impressoes_offline ADD COLUMN texto TEXT");
                        Q("ALTER TABLE impressoes_offline ADD COLUMN impressa_em TEXT");
                        Q("ALTER TABLE impressoes_offline ADD COLUMN motivo TEXT");
                        Q("PRAGMA user_version=4");
                    }
                    return true;
                });
                // Reads the stored identity, which is not the GUID just generated whenever the row
                // already existed.
                Dispositivo = Q("SELECT valor FROM local WHERE chave='dispositivo'")[0][0];
            }
            catch (Exception erro)
            {
                // The code is read before Dispose closes the handle. Masking with 0xff turns an
                // extended code into its primary one; for example, 267 becomes 11.
                int codigo = Sqlite.sqlite3_errcode(db) & 0xff;
                Dispose();
                // 11 = SQLITE_CORRUPT; 26 = SQLITE_NOTADB.
                if (!somenteLeitura && (erro is BancoOfflineCorrompido || codigo == 11 || codigo == 26))
                { PreservarBanco(arquivo); throw new BancoOfflineCorrompido(); }
                // Other errors, and every error on a read-only open, propagate unchanged and leave
                // the files in place.
                throw;
            }
        }

        private void VerificarIntegridade(string pragma)
        { var linhas = Q("PRAGMA " + pragma); if (linhas.Count != 1 || linhas[0][0] != "ok") throw new BancoOfflineCorrompido(); }

        private void Migrar()
        {
            // Reads user_version. Versions 0 and 1 get the version 2 tables, 2 and 3 pass on to
            // the later steps, 4 is current, and any other number stops the open with an error.
            switch (int.Parse(Q("PRAGMA user_version")[0][0]))
            {
                case 2:
                case 3: break;
                case 4: return;
                case 0:
                case 1:
                    // These two tables use IF NOT EXISTS, so a version 0 or 1 file that already
                    // has them keeps its rows.
                    Q("CREATE TABLE IF NOT EXISTS local (chave TEXT PRIMARY KEY, valor TEXT NOT NULL)");
                    Q("CREATE TABLE IF NOT EXISTS operacoes (id_operacao TEXT PRIMARY KEY, versao INTEGER NOT NULL UNIQUE, tipo TEXT NOT NULL, corpo TEXT NOT NULL, estado TEXT NOT NULL CHECK (estado IN ('pendente','enviada','confirmada','conflito')), resposta TEXT, criado_em TEXT NOT NULL, atualizado_em TEXT NOT NULL)");
                    Q("CREATE TABLE cardapio_offline (id INTEGER PRIMARY KEY CHECK (id = 1), corpo TEXT NOT NULL, sincronizado_em TEXT NOT NULL, valido_ate TEXT NOT NULL)");
                    Q("CREATE TABLE impressoes_offline (id_operacao TEXT PRIMARY KEY REFERENCES operacoes, estado TEXT NOT NULL DEFAULT 'pendente')");
                    Q("CREATE TABLE caixa_offline (id_operacao TEXT PRIMARY KEY REFERENCES operacoes, forma TEXT NOT NULL, valor_centavos INTEGER NOT NULL CHECK (valor_centavos > 0))");
                    Q("PRAGMA user_version=2");
                    break;
                default:
                    throw new IOException("Versão do banco offline incompatível.");
            }
        }

        /// <summary>
        /// Runs gravar between BEGIN IMMEDIATE and COMMIT and returns its result. On an exception
        /// it rolls back only if a transaction is still open, since SQLite may already have ended
        /// it, and then rethrows. Calls cannot nest, because SQLite refuses a BEGIN inside an open
        /// transaction; helpers such as Inserir are therefore called directly inside gravar.
        /// </summary>
        private T Transacao<T>(Func<T> gravar)
        {
            Q("BEGIN IMMEDIATE"); // Reserva escrita antes do cálculo; outro processo espera.
            try { T r = gravar(); Q("COMMIT"); return r; } catch { if (Sqlite.sqlite3_get_autocommit(db) == 0) Q("ROLLBACK"); throw; }
        }

        /// <summary>
        /// Stores the server's menu text as received, but only after checking the store, the
        /// version, the product and payment lists and an expiry still in the future. The same
        /// transaction clears the invalid-session flag, so a valid menu and the flag never coexist.
        /// </summary>
        internal void GuardarCardapio(string corpo)
        {
            var copia = new JavaScriptSerializer().Deserialize<CardapioOffline>(corpo);
            if (copia == null || !copia.ok || copia.loja_id != LojaPiloto || string.IsNullOrEmpty(copia.versao) || copia.produtos == null || copia.formas == null || copia.Validade <= DateTimeOffset.UtcNow) throw new InvalidDataException("O servidor não retornou um cardápio válido da loja Demo.");
            Transacao(() => { Q("INSERT OR REPLACE INTO cardapio_offline VALUES (1, ?, ?, ?)", corpo, Agora(), copia.valido_ate); Q("DELETE FROM local WHERE chave='sessao_offline_invalida'"); return true; });
        }

        /// <summary>
        /// Returns null when no menu was ever saved or after InvalidarCardapio.
        /// </summary>
        internal CardapioOffline LerCardapio()
        { var l = Q("SELECT corpo FROM cardapio_offline WHERE id=1"); return l.Count == 0 ? null : new JavaScriptSerializer().Deserialize<CardapioOffline>(l[0][0]); }

        /// <summary>
        /// Per-terminal version kept under 'autoridade:' plus the terminal name. A missing,
        /// unparsable or non-positive value reads as 0.
        /// </summary>
        internal long Autoridade(string terminal)
        { var l = Q("SELECT valor FROM local WHERE chave=?", "autoridade:" + terminal); long v; return l.Count == 1 && long.TryParse(l[0][0], out v) && v > 0 ? v : 0; }
        /// <summary>
        /// Invariant culture keeps the stored digits parseable by Autoridade whatever the regional
        /// settings.
        /// </summary>
        internal void GuardarAutoridade(string terminal, long versao)
        { Q("INSERT OR REPLACE INTO local (chave, valor) VALUES (?, ?)", "autoridade:" + terminal, versao.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        internal bool SessaoOfflineInvalidada()
        { return Q("SELECT valor FROM local WHERE chave='sessao_offline_invalida'").Count > 0; }
        /// <summary>
        /// Removes the menu and sets the flag together, so RegistrarVenda refuses sales and
        /// SessaoOfflineInvalidada reports true until GuardarCardapio succeeds.
        /// </summary>
        internal void InvalidarCardapio()
        { Transacao(() => { Q("DELETE FROM cardapio_offline WHERE id=1"); Q("INSERT OR REPLACE INTO local (chave, valor) VALUES ('sessao_offline_invalida', '1')"); return true; }); }
        /// <summary>
        /// Records a counter sale (mesa 0) or one table action and returns the new operation id.
        /// One transaction covers the menu check, the table state check, the totals, the operation
        /// row, a kitchen ticket when items are charged and a cash row when payment is taken.
        /// </summary>
        internal string RegistrarVenda(Dictionary<ProdutoOffline, int> itens, string forma, bool retirada = false,
            int mesa = 0, string acao = null, long autoridade = 0, string idComanda = null, long versaoEsperada = 0, string motivo = null)
        {
            return Transacao(() =>
            {
                CardapioOffline cfg = LerCardapio();
                if (cfg == null || cfg.Validade <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Cardápio offline ausente ou vencido. Abra o painel na loja Demo com internet para atualizá-lo.");
                // cobrar means items are required and pagar means a payment is taken. A counter
                // sale does both, abrir and cancelar do neither, itens only charges and fechar
                // only pays.
                bool cobrar = mesa == 0 || acao == "itens", pagar = mesa == 0 || acao == "fechar";
                // Tables sell from produtos_mesa; when that list is absent, no product is
                // accepted.
                var produtos = (mesa == 0 ? cfg.produtos : (cfg.produtos_mesa ?? new ProdutoOffline[0])).ToDictionary(p => p.id);
                // Charging actions need 1 to 60 distinct products and the other actions none. A
                // paying action needs a payment form listed in the menu.
                if (!(cobrar ? itens.Count >= 1 && itens.Count <= 60 : itens.Count == 0) || !(!pagar || cfg.formas.Any(f => f.forma == forma))) throw new InvalidOperationException("Confira os itens e a forma de pagamento.");
                var op = new Dictionary<string, object>();
                // Counter sales keep version 1 and no prior subtotal; an open table replaces both
                // below.
                long anterior = 0, versao = 1;
                // A new table takes the menu's current service rate, while an open table keeps the
                // rate stored when it was opened.
                int servico = cfg.servico_bps;
                if (mesa != 0)
                {
                    // The table must be 1 to 100. Opening also needs a number within the
                    // configured count, but later actions may continue a table above it.
                    if (!(mesa >= 1 && mesa <= 100 && (acao != "abrir" || mesa <= cfg.mesas_qtd) && new[] { "abrir", "itens", "fechar", "cancelar" }.Contains(acao))) throw new InvalidOperationException("Escolha uma mesa configurada.");
                    var aberta = LerMesa(mesa);
                    // Opening requires no open table and every other action requires an open one,
                    // so screens acting on stale state fail here.
                    if ((acao == "abrir") != (aberta == null)) throw new InvalidOperationException("A situação da mesa mudou. Confira antes de continuar.");
                    if (aberta != null)
                    {
                        // Only the device that opened the table may continue it locally.
                        if (!Equals(aberta["dispositivo"], Dispositivo)) throw new InvalidOperationException("Esta mesa veio de outro computador. Envie as pendências e continue pelo painel.");
                        // Mesma mesa não basta: liquidação antiga reabriria uma conta nova.
                        if (idComanda != null && (!Equals(aberta["mesa_local_id"], idComanda) || Convert.ToInt64(aberta["versao_mesa"]) != versaoEsperada)) throw new InvalidOperationException("A conta mudou. Volte para Mesas e confira antes de continuar.");
                        // The next operation carries the running subtotal, the table version plus
                        // one and the service rate fixed at opening.
                        anterior = Convert.ToInt64(aberta["subtotal_mesa"]);
                        versao = Convert.ToInt64(aberta["versao_mesa"]) + 1;
                        servico = Convert.ToInt32(aberta["servico_bps"]);
                    }
                    op["mesa"] = mesa; op["acao_mesa"] = acao; op["versao_mesa"] = versao;
                    // depende_de chains each action to the previous one, and mesa_local_id stays
                    // the opening operation's id for the whole table.
                    op["depende_de"] = aberta == null ? null : aberta["id_operacao"];
                    op["mesa_local_id"] = aberta == null ? null : aberta["mesa_local_id"];
                    op["servico_bps"] = servico;
                    if (acao == "cancelar")
                    {
                        // The reason is trimmed first, then must be 5 to 200 characters long.
                        motivo = (motivo ?? "").Trim();
                        if (motivo.Length < 5 || motivo.Length > 200) throw new InvalidOperationException("Explique o motivo do cancelamento (de 5 a 200 caracteres).");
                        op["motivo"] = motivo;
                        // Tickets of this table's still-unsent item batches that are pending or
                        // failed become incerta with a reason, so they are not printed after the
                        // cancel and staff check whether a copy came out.
                        Q("UPDATE impressoes_offline SET estado='incerta', motivo=? WHERE estado IN ('pendente','falhou') AND id_operacao IN (SELECT id_operacao FROM operacoes WHERE tipo='mesa_itens' AND json_extract(corpo,'$.mesa_local_id')=? AND estado='pendente')",
                            "Mesa cancelada. Confira se a via chegou a sair.", aberta["mesa_local_id"]);
                    }
                }
                else if (retirada) op["tipo"] = "retirada";
                // Valor e nome são do cardápio; o navegador informa escolha e quantidade.
                long total = 0;
                var lista = new List<object>();
                var linhas = new List<string>();
                foreach (var item in itens)
                {
                    ProdutoOffline produto;
                    // The browser sends product and price. A product missing from the menu, a
                    // changed price, a non-positive price or a quantity outside 1 to 99 aborts the
                    // whole sale.
                    if (!produtos.TryGetValue(item.Key.id, out produto) || produto.preco_centavos != item.Key.preco_centavos || produto.preco_centavos <= 0 || item.Value < 1 || item.Value > 99) throw new InvalidOperationException("Produto, preço ou quantidade mudou. Reabra a venda e confira o cardápio.");
                    // The cast to long before multiplying keeps a large price times quantity from
                    // overflowing int.
                    total += (long)produto.preco_centavos * item.Value;
                    lista.Add(new { produto_id = produto.id, quantidade = item.Value });
                    // Line breaks in product names are flattened, so each ticket line holds one
                    // product.
                    linhas.Add(item.Value + "x " + produto.nome.Replace('\r', ' ').Replace('\n', ' '));
                }
                // Example: opening stores 0 + 0 = 0, a batch worth 3000 then stores 3000, and a
                // further batch worth 1200 stores 4200.
                if (mesa != 0) op["subtotal_mesa"] = anterior + total;
                // Only item batches keep names and prices, which HistoricoMesa later lists.
                if (acao == "itens") op["itens_locais"] = itens.Select(item => { var produto = produtos[item.Key.id]; return new { produto_id = produto.id, nome = produto.nome, preco_centavos = produto.preco_centavos, quantidade = item.Value }; }).ToArray();
                // O prévio mostra a conta única. Depois de sincronizar, a API soma os lotes.
                if (acao == "fechar") total = anterior + (long)Math.Round((decimal)anterior * servico / 10000, MidpointRounding.AwayFromZero);
                // On fechar the total is the subtotal plus service rounded half away from zero:
                // 5000 at 1000 bps gives 5000 + 500 = 5500, and 1005 gives 1005 + 101 = 1106.
                // Paying with a zero total, such as closing a table with no items, is refused.
                if (pagar && total <= 0) throw new InvalidOperationException("A mesa precisa ter itens para receber o pagamento.");
                // Zero means no authority version, and the field is left out.
                if (autoridade > 0) op["versao_autoridade"] = autoridade;
                op["itens"] = lista;
                op["total_local_centavos"] = total;
                // The payment amount is the total in currency units as a decimal: 5500 cents
                // becomes 55.00.
                op["pagamentos"] = pagar ? new object[] { new { forma, valor = (decimal)total / 100 } } : new object[0];
                // The tipo column becomes venda_balcao or 'mesa_' plus the action.
                string id = Inserir(mesa == 0 ? "venda_balcao" : "mesa_" + acao, op);
                // The ticket text starts with 'OFFLINE' and CodigoVia, then names the place and
                // lists the item lines. Only this stored text is printed later.
                if (cobrar) Q("INSERT INTO impressoes_offline (id_operacao, texto) VALUES (?, ?)", id, "OFFLINE " + CodigoVia(id) + "\n" + (mesa != 0 ? "MESA " + mesa : retirada ? "RETIRADA" : "BALCÃO") + " - COZINHA\n\n" + string.Join("\n", linhas));
                // Cash rows keep the amount in cents.
                if (pagar) Q("INSERT INTO caixa_offline VALUES (?, ?, ?)", id, forma, total);
                return id;
            });
        }

        /// <summary>
        /// Returns the body of the table's latest unreconciled operation, breaking ties on creation
        /// time by version. Returns null when there is none or when the latest operation is a close
        /// or a cancel.
        /// </summary>
        internal Dictionary<string, object> LerMesa(int mesa)
        {
            // Pendência, envio em curso e conflito são atendimentos abertos.
            // No conflito, a revisão pode gerar uma nova operação de fechar.
            var linhas = Q("SELECT corpo FROM operacoes WHERE tipo IN ('mesa_abrir','mesa_itens','mesa_fechar','mesa_cancelar') AND CAST(json_extract(corpo,'$.mesa') AS INTEGER)=? AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='') ORDER BY criado_em DESC, versao DESC LIMIT 1", mesa);
            if (linhas.Count == 0) return null;
            var atual = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(linhas[0][0]);
            return Equals(atual["acao_mesa"], "fechar") || Equals(atual["acao_mesa"], "cancelar") ? null : atual;
        }
        /// <summary>
        /// Applies LerMesa's rule to every table at once. ROW_NUMBER ranks each table's operations
        /// newest first, and only tables whose newest operation is abrir or itens are kept, keyed
        /// by table number.
        /// </summary>
        internal Dictionary<int, Dictionary<string, object>> MesasAbertas()
        {
            var json = new JavaScriptSerializer();
            return Q("SELECT mesa, corpo FROM (SELECT json_extract(corpo,'$.mesa') AS mesa, corpo, tipo, ROW_NUMBER() OVER (PARTITION BY json_extract(corpo,'$.mesa') ORDER BY criado_em DESC, versao DESC) AS ordem FROM operacoes WHERE tipo IN ('mesa_abrir','mesa_itens','mesa_fechar','mesa_cancelar') AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')) WHERE ordem=1 AND tipo IN ('mesa_abrir','mesa_itens')")
                .ToDictionary(r => int.Parse(r[0]), r => json.Deserialize<Dictionary<string, object>>(r[1]));
        }
        /// <summary>
        /// Lists a table's opening and item batches in version order, found by mesa_local_id, so a
        /// reused table number does not mix two accounts.
        /// </summary>
        internal List<string[]> HistoricoMesa(string id)
        { return Q("SELECT tipo, criado_em, corpo FROM operacoes WHERE tipo IN ('mesa_abrir','mesa_itens') AND json_extract(corpo,'$.mesa_local_id')=? AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='') ORDER BY versao", id); }
        /// <summary>
        /// First eight characters of the id in upper case; for example, 'abcdef12-…' gives
        /// 'ABCDEF12'.
        /// </summary>
        internal static string CodigoVia(string id) { return id.Substring(0, 8).ToUpperInvariant(); }
        /// <summary>
        /// The newest 60 tickets that have stored text, with their state, print time and reason.
        /// </summary>
        internal List<string[]> Vias()
        { return Q("SELECT i.id_operacao,i.estado,i.impressa_em,i.motivo FROM impressoes_offline i JOIN operacoes o USING(id_operacao) WHERE i.texto IS NOT NULL ORDER BY o.criado_em DESC LIMIT 60"); }

        /// <summary>
        /// Prints pending tickets in version order, or only the one named by reimprimir. Each
        /// ticket is reserved as incerta in its own transaction before any byte is sent and gets
        /// its final state in a second transaction. A stop in between therefore leaves it incerta,
        /// never printable again on its own.
        /// </summary>
        internal void ImprimirVias(ShopLink link, Action<string, byte[]> enviar, string reimprimir = null)
        {
            // Nothing prints without a link to the LojaPiloto store.
            if (link == null || link.loja_id != LojaPiloto) return;
            string impressora = link.impressora; int papel = link.papel, letra = Agent.Tamanho(link.letra);
            var ids = reimprimir == null
                ? Q("SELECT i.id_operacao FROM impressoes_offline i JOIN operacoes USING(id_operacao) WHERE operacoes.estado='pendente' AND i.texto IS NOT NULL AND i.estado IN ('pendente','falhou') AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='') ORDER BY operacoes.versao")
                : new List<string[]>(new[] { new[] { reimprimir } });
            foreach (var linha in ids)
            {
                var id = linha[0];
                // `anterior` preserva o estado antes desta reserva. Se a falha
                // vier depois de a impressora já ter recebido bytes, a via vira
                // incerta e nada é liberado automaticamente.
                string anterior = null;
                string texto = Transacao(() => {
                    var linhas = Q("SELECT i.texto,i.estado,operacoes.estado FROM impressoes_offline i JOIN operacoes USING(id_operacao) WHERE i.id_operacao=? AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')", id);
                    // Skips a missing row, a reconciled operation or a ticket without text; Q
                    // returns null for a NULL column.
                    if (linhas.Count == 0 || linhas[0][0] == null) return null;
                    var atual = linhas[0];
                    // Batch printing rechecks the states inside the transaction, so if another
                    // instance reserved the ticket meanwhile, that instance wins. Reprints skip
                    // this check.
                    if (reimprimir == null && (atual[2] != "pendente" || (atual[1] != "pendente" && atual[1] != "falhou"))) return null;
                    anterior = atual[1];
                    Q("UPDATE impressoes_offline SET estado='incerta', motivo=NULL WHERE id_operacao=?", id);
                    // A ticket already printed keeps impressa in the body; otherwise the body
                    // shows incerta while the send is in progress.
                    if (anterior != "impressa") MarcarViaNoCorpo(id, "incerta");
                    return atual[0];
                });
                if (texto == null) continue;
                string estado = "impressa", motivo = null;
                try
                {
                        // Sem impressora, falhou é o único estado sem perigo
                        // de duas vias: nenhum byte chega ao recurso local.
                        if (string.IsNullOrEmpty(impressora)) throw new ImpressaoNaoEnviada("Escolha a impressora vinculada à Demo.");
                        // The stored text goes through Agent.Ticket with the paper and font values
                        // and is handed to enviar together with the printer name.
                        enviar(impressora, Agent.Ticket(texto, papel, null, letra));
                }
                catch (ImpressaoNaoEnviada erro)
                {
                    // Pendente pode repetir sem risco; incerta preserva a
                    // proteção contra via duplicada emitida por outro caminho.
                    estado = anterior == "incerta" || anterior == "impressa" ? anterior : "falhou";
                    motivo = erro.Message;
                }
                catch (Exception erro)
                {
                    estado = "incerta";
                    motivo = RawPrinter.Error(erro);
                }
                // impressa_em is set only on a clean print, meaning impressa with no reason. The
                // body keeps impressa once reached, drops via_local after a failure and otherwise
                // mirrors the new state. For example, a pending ticket with no printer chosen ends
                // falhou with no via_local in the body.
                Transacao(() => { Q("UPDATE impressoes_offline SET estado=?, motivo=?, impressa_em=CASE WHEN ?='impressa' AND ? IS NULL THEN ? ELSE impressa_em END WHERE id_operacao=?", estado, motivo, estado, motivo, Agora(), id); MarcarViaNoCorpo(id, anterior == "impressa" ? anterior : estado == "falhou" ? null : estado); return true; });
            }
        }

        /// <summary>
        /// Writes the ticket state into via_local of an operation that is still pendente, so the
        /// state travels to the server. Sent or confirmed bodies are left alone and impressa is
        /// never overwritten. Null removes the key, and nothing is written when the key was already
        /// absent.
        /// </summary>
        private void MarcarViaNoCorpo(string id, string via)
        {
            var linhas = Q("SELECT corpo FROM operacoes WHERE id_operacao=? AND estado='pendente'", id);
            if (linhas.Count == 0) return;
            var serializer = new JavaScriptSerializer();
            var corpo = serializer.Deserialize<Dictionary<string, object>>(linhas[0][0]);
            object atual;
            if (corpo.TryGetValue("via_local", out atual) && Equals(atual, "impressa")) return;
            if (via == null) { if (!corpo.Remove("via_local")) return; }
            else corpo["via_local"] = via;
            Q("UPDATE operacoes SET corpo=? WHERE id_operacao=?", serializer.Serialize(corpo), id);
        }

        /// <summary>
        /// Turns every pending or failed ticket that has text into incerta with a backup reason, so
        /// a restored copy never prints on its own a ticket that may already have come out.
        /// </summary>
        private void ConferirViasRestauradas()
        {
            // A cópia anterior pode não ter visto todas as vias da mais nova.
            foreach (var linha in Q("SELECT id_operacao FROM impressoes_offline WHERE texto IS NOT NULL AND estado IN ('pendente','falhou')"))
            { Q("UPDATE impressoes_offline SET estado='incerta', motivo=? WHERE id_operacao=?", "Via recuperada de backup.", linha[0]); }
        }

        // Marca "enviada" dentro da mesma transação que lê o corpo. Duas
        // instâncias tentando sincronizar ao mesmo tempo nunca recebem a mesma
        // operação, então nunca duplicam baixa de estoque no servidor.
        internal string PrepararEnvio(OpOffline op)
        {
            return Transacao(() =>
            {
                // Reads the body together with its ticket state in the same transaction that marks
                // it.
                var corpo = Q("SELECT operacoes.corpo,i.estado,i.texto FROM operacoes LEFT JOIN impressoes_offline i USING(id_operacao) WHERE operacoes.id_operacao=? AND operacoes.estado IN ('pendente','enviada') AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')", op.id);
                // A pendente call gets null when the operation is no longer pendente or enviada,
                // is reconciled, or still has a ticket waiting to print. A sale is therefore not
                // sent before its kitchen copy has been tried.
                if (corpo.Count == 0 || (corpo[0][1] == "pendente" && corpo[0][2] != null && op.estado == "pendente")) return null; // outra instância está com a via ou já terminou
                if (op.estado == "pendente")
                {
                    // A ticket left incerta is recorded in the body before sending.
                    if (corpo[0][1] == "incerta") MarcarViaNoCorpo(op.id, "incerta");
                    // An operation already marked enviada is sent again with its stored body and
                    // state unchanged.
                    Marcar(op.id, "enviada", null);
                }
                // Re-read after the updates, so the returned body includes via_local.
                return Q("SELECT corpo FROM operacoes WHERE id_operacao=?", op.id)[0][0];
            });
        }

        /// <summary>
        /// Last error message of this connection, read as UTF-16.
        /// </summary>
        private string Erro() { return Marshal.PtrToStringUni(Sqlite.sqlite3_errmsg16(db)); }

        /// <summary>
        /// Runs one statement and returns every row as strings. Arguments bind by position: null as
        /// NULL, a string as text, anything else through Convert.ToInt64. Any step result other
        /// than row or done throws IOException, and the statement is always finalised.
        /// </summary>
        internal List<string[]> Q(string sql, params object[] args)
        {
            nint p;
            if (Sqlite.sqlite3_prepare16_v2(db, sql, -1, out p, IntPtr.Zero) != 0) throw new IOException("Banco offline: " + Erro());
            try
            {
                for (int i = 0; i < args.Length; i++)
                    if (args[i] == null) Sqlite.sqlite3_bind_null(p, i + 1);
                    else if (args[i] is string) Sqlite.sqlite3_bind_text16(p, i + 1, (string)args[i], -1, new IntPtr(-1)); // SQLITE_TRANSIENT
                    else Sqlite.sqlite3_bind_int64(p, i + 1, Convert.ToInt64(args[i]));
                var linhas = new List<string[]>(); int r;
                while ((r = Sqlite.sqlite3_step(p)) != 101) // SQLITE_DONE
                {
                    if (r != 100) throw new IOException("Banco offline: " + Erro()); // SQLITE_ROW
                    var linha = new string[Sqlite.sqlite3_column_count(p)];
                    // NULL columns come back as null strings because the text pointer is zero.
                    // Numbers come back as text, so callers parse them.
                    for (int i = 0; i < linha.Length; i++) linha[i] = Marshal.PtrToStringUni(Sqlite.sqlite3_column_text16(p, i));
                    linhas.Add(linha);
                }
                return linhas;
            }
            finally { Sqlite.sqlite3_finalize(p); }
        }

        /// <summary>
        /// Round-trip UTC text; ordering and comparing by criado_em rely on this fixed format
        /// sorting like time.
        /// </summary>
        private static string Agora() { return DateTime.UtcNow.ToString("o"); }

        // Cada aparelho numera as próprias operações para uma única loja: 1, 2, 3...
        internal string Registrar(string tipo, Dictionary<string, object> dados)
        {
            return Transacao(() => Inserir(tipo, dados));
        }

        /// <summary>
        /// Must run inside a transaction, because the next version is read and then used without
        /// another lock. For example, a device whose highest version is 41 gets 42, and a device
        /// with none gets 1. Keys in dados overwrite same-named identity fields, which is why
        /// ReenviarConflito strips them first.
        /// </summary>
        private string Inserir(string tipo, Dictionary<string, object> dados)
        {
            string id = Guid.NewGuid().ToString();
            long versao = long.Parse(Q("SELECT COALESCE(MAX(versao),0)+1 FROM operacoes WHERE dispositivo=?", Dispositivo)[0][0]);
            var op = new Dictionary<string, object> { { "id_operacao", id }, { "dispositivo", Dispositivo }, { "versao", versao } };
            foreach (var campo in dados) op[campo.Key] = campo.Value;
            if (tipo == "mesa_abrir") op["mesa_local_id"] = id; // identidade estável atravessa reabertura e revisão de conflito
            Q("INSERT INTO operacoes (id_operacao, dispositivo, versao, tipo, corpo, estado, criado_em, atualizado_em) VALUES (?, ?, ?, ?, ?, 'pendente', ?, ?)", id, Dispositivo, versao, tipo, new JavaScriptSerializer().Serialize(op), Agora(), Agora());
            return id;
        }

        /// <summary>
        /// Operations still to send, grouped by device and in version order, so each device's
        /// sequence goes out in the order it was numbered.
        /// </summary>
        internal List<OpOffline> AEnviar()
        {
            return Q("SELECT id_operacao, versao, corpo, estado FROM operacoes WHERE estado IN ('pendente','enviada') AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='') ORDER BY dispositivo, versao")
                .Select(l => new OpOffline { id = l[0], versao = long.Parse(l[1]), corpo = l[2], estado = l[3] }).ToList();
        }

        /// <summary>
        /// A null resposta keeps the stored reply. A confirmation also stamps the last sync time as
        /// local day, month and clock text, which UltimaSincronizacao returns.
        /// </summary>
        internal void Marcar(string id, string estado, string resposta)
        {
            Q("UPDATE operacoes SET estado = ?, resposta = COALESCE(?, resposta), atualizado_em = ? WHERE id_operacao = ?", estado, resposta, Agora(), id);
            if (estado == "confirmada") Q("INSERT OR REPLACE INTO local (chave, valor) VALUES ('ultima_sincronizacao', ?)", DateTime.Now.ToString("dd/MM HH:mm:ss"));
        }

        /// <summary>
        /// Counts operations whose state appears in estados, a comma list matched with instr. When
        /// conflito is included, ids from Conflitos are merged by Union, so an operation in
        /// conflict that also has stored recovery variants counts once; one such operation with two
        /// variants gives 1.
        /// </summary>
        internal int Contar(string estados)
        {
            if (!estados.Contains("conflito"))
                return int.Parse(Q("SELECT COUNT(*) FROM operacoes WHERE instr(?, estado) > 0 AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')", estados)[0][0]);
            return Q("SELECT id_operacao FROM operacoes WHERE instr(?, estado) > 0 AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')", estados).Select(l => l[0])
                    .Union(Conflitos().Select(c => c.Id)).Count();
        }

        /// <summary>
        /// Returns 'nunca' before the first confirmation.
        /// </summary>
        internal string UltimaSincronizacao()
        {
            var l = Q("SELECT valor FROM local WHERE chave='ultima_sincronizacao'");
            return l.Count == 0 ? "nunca" : l[0][0];
        }

        public void Dispose() { if (db != IntPtr.Zero) { Sqlite.sqlite3_close_v2(db); db = IntPtr.Zero; } }

        /// <summary>
        /// Lists unreconciled operations in conflito plus unreconciled recovery variants, oldest
        /// first by creation time. Operation rows carry an empty variante, and variant rows use
        /// their body as variante. When a stored variant matches an operation by id or by device
        /// and version, the operation's reply is replaced by a fixed recovery message.
        /// </summary>
        internal List<ConflitoOffline> Conflitos()
        {return Q("SELECT id_operacao,corpo,criado_em,CASE WHEN EXISTS (SELECT 1 FROM conflitos_recuperacao r WHERE r.id_operacao=o.id_operacao OR (r.dispositivo=o.dispositivo AND r.versao=o.versao)) THEN '{\"erro\":\"A recuperação encontrou versões diferentes desta venda.\",\"codigo\":\"itens-offline\"}' ELSE resposta END,'' FROM operacoes o WHERE estado='conflito' AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=o.id_operacao AND c.variante='') UNION ALL SELECT id_operacao,corpo,criado_em,NULL,corpo FROM conflitos_recuperacao r WHERE NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=r.id_operacao AND c.variante=r.corpo) ORDER BY 3")
            .Select(l => new ConflitoOffline(l)).ToList();}

        // Confirmação é por variante exata, nunca só por id_operacao.
        private bool AindaEmConflito(ConflitoOffline c)
        { return Conflitos().Any(x => x.Id == c.Id && x.Corpo == c.Corpo && x.Variante == c.Variante); }
        /// <summary>
        /// Accepts trimmed text of 10 to 300 characters with no control characters.
        /// </summary>
        internal static bool JustificativaValida(string motivo)
        { return motivo != null && motivo.Trim().Length >= 10 && motivo.Trim().Length <= 300 && !motivo.Trim().Any(char.IsControl); }
        /// <summary>
        /// Records a discard only when the server receipt classifies as confirmada and carries a
        /// valid reason, an author and a time. The conflict is rechecked inside the transaction, so
        /// a variant already reconciled returns false instead of being recorded twice.
        /// </summary>
        internal bool DescartarConflito(ConflitoOffline c, Tuple<int, string> recibo)
        {
            if (recibo == null || Sinc.Classificar(recibo.Item1, recibo.Item2, false) != "confirmada") return false;
            var d = ConflitoOffline.Ler(recibo.Item2); object motivo, quem, quando;
            if (!d.TryGetValue("motivo", out motivo) || !JustificativaValida(motivo as string) || !d.TryGetValue("quem", out quem) || string.IsNullOrEmpty(quem as string) || !d.TryGetValue("quando", out quando) || string.IsNullOrEmpty(quando as string)) return false;
            return Transacao(() => { if (!AindaEmConflito(c)) return false; Q("INSERT INTO conciliacoes_offline VALUES (?,?,'descartada',?,?,?)", c.Id, c.Variante, quem, quando, motivo); return true; });
        }

        internal string ReenviarConflito(ConflitoOffline c, Tuple<int, string> previa, bool confirmou)
        {
            // Needs the operator's confirmation, a conflict that allows resending and a preview
            // that classifies as confirmada.
            if (!confirmou || !c.PodeReenviar || previa == null || Sinc.Classificar(previa.Item1, previa.Item2, false) != "confirmada") return null;
            var d = ConflitoOffline.Ler(previa.Item2); object total, aceite;
            // The preview must give a positive integer total in cents and an acceptance string.
            if (!d.TryGetValue("total_centavos", out total) || !(total is int) || (int)total <= 0 || !d.TryGetValue("aceite", out aceite) || !(aceite is string)) return null;
            return Transacao(() => {
                if (!AindaEmConflito(c)) return null;
                var o = ConflitoOffline.Ler(c.Corpo);
                // Only bodies with exactly one payment can be rewritten; anything else returns
                // null.
                var pagamentos = o["pagamentos"] as System.Collections.IList;
                var forma = pagamentos != null && pagamentos.Count == 1 ? pagamentos[0] as Dictionary<string, object> : null;
                if (forma == null) return null;
                object antigo;
                // An existing revision is kept, so origem still points to the first conflicting
                // operation after repeated reviews.
                var revisao = o.TryGetValue("revisao_offline", out antigo) ? antigo as Dictionary<string, object> : null;
                if (revisao == null) revisao = new Dictionary<string, object> { { "origem", c.Id }, { "anterior", c.Total } };
                revisao["aceite"] = aceite; o["revisao_offline"] = revisao; o["total_local_centavos"] = total;
                // The payment follows the accepted total: 4590 cents becomes 45.90.
                forma["valor"] = (decimal)(int)total / 100;
                // Identity fields are dropped, so Inserir gives the copy a new id and the next
                // version of this device.
                o.Remove("id_operacao"); o.Remove("dispositivo"); o.Remove("versao");
                // The copy is always queued as a counter sale.
                string id = Inserir("venda_balcao", o);
                // Marks the variant as resent and stores the new id in the reason column. The
                // variant leaves Conflitos in the same transaction that queues the copy.
                Q("INSERT INTO conciliacoes_offline VALUES (?,?,'reenvio',NULL,?,?)", c.Id, c.Variante, Agora(), id);
                return id;
            });
        }

        /// <summary>
        /// Creates the recovery and reconciliation tables when absent. When user_version is below
        /// 3, it then rebuilds operacoes; from 3 on it returns.
        /// </summary>
        private void MigrarRecuperacao()
        {
            // Holds other copies of an operation found during imports, one row per distinct body
            // of an id.
            Q("CREATE TABLE IF NOT EXISTS conflitos_recuperacao (id_operacao TEXT NOT NULL, dispositivo TEXT NOT NULL, versao INTEGER NOT NULL, corpo TEXT NOT NULL, criado_em TEXT NOT NULL, PRIMARY KEY(id_operacao, corpo))");
            // One row per reconciled item: variante is empty for an operation itself, or is the
            // body of a recovery variant. acao is 'descartada' or 'reenvio'.
            Q("CREATE TABLE IF NOT EXISTS conciliacoes_offline (id_operacao TEXT NOT NULL, variante TEXT NOT NULL, acao TEXT NOT NULL, quem TEXT, quando TEXT NOT NULL, motivo TEXT, PRIMARY KEY(id_operacao,variante))");
            if (int.Parse(Q("PRAGMA user_version")[0][0]) >= 3) return;
            // The rebuilt table makes versions unique per device instead of across the whole
            // table.
            Q("CREATE TABLE operacoes_v3 (id_operacao TEXT PRIMARY KEY, dispositivo TEXT NOT NULL, versao INTEGER NOT NULL, tipo TEXT NOT NULL, corpo TEXT NOT NULL, estado TEXT NOT NULL CHECK (estado IN ('pendente','enviada','confirmada','conflito')), resposta TEXT, criado_em TEXT NOT NULL, atualizado_em TEXT NOT NULL, UNIQUE(dispositivo, versao))");
            // Every copied row takes the identity stored in local as its device.
            Q("INSERT INTO operacoes_v3 SELECT id_operacao, (SELECT valor FROM local WHERE chave='dispositivo'), versao, tipo, corpo, estado, resposta, criado_em, atualizado_em FROM operacoes");
            Q("DROP TABLE operacoes"); Q("ALTER TABLE operacoes_v3 RENAME TO operacoes"); Q("PRAGMA user_version=3");
        }

        /// <summary>
        /// Everything that still needs attention: unsent, in flight or in conflict.
        /// </summary>
        internal int Aguardando() { return Contar("pendente,enviada,conflito"); }
        /// <summary>
        /// Counts unresolved operations created 24 hours ago or earlier; round-trip UTC text
        /// compares correctly as a string.
        /// </summary>
        internal int PendenciasAntigas()
        { return int.Parse(Q("SELECT COUNT(*) FROM operacoes WHERE estado IN ('pendente','enviada','conflito') AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='') AND criado_em <= ?", DateTime.UtcNow.AddHours(-24).ToString("o"))[0][0]); }

        /// <summary>
        /// Suffixes of the SQLite main file and its side files, which always move together.
        /// </summary>
        private static readonly string[] ArquivosBanco = { "", "-wal", "-shm", "-journal" };

        /// <summary>
        /// Moves the database and its side files into a new timestamped preserved folder beside it,
        /// leaving no file at the original path.
        /// </summary>
        internal static void PreservarBanco(string arquivo)
        { TrocarBanco(arquivo, arquivo + ".preservado-" + Sufixo(), null); }

        // Rotação e substituição do banco são o mesmo movimento físico. Se a
        // troca final falhar, o banco original volta.
        private static void TrocarBanco(string arquivo, string pasta, string candidato)
        {
            // Moves each existing file, then puts candidato at the original path when one is
            // given. Suffixes already moved are tracked, so a failure moves them back before
            // rethrowing. The folder is created only once a file exists.
            var movidos = new List<string>();
            try
            {
                foreach (var sufixo in ArquivosBanco)
                {
                    var origem = arquivo + sufixo;
                    if (!File.Exists(origem)) continue;
                    Directory.CreateDirectory(pasta);
                    File.Move(origem, Path.Combine(pasta, Path.GetFileName(arquivo) + sufixo));
                    movidos.Add(sufixo);
                }
                if (candidato != null) File.Move(candidato, arquivo);
            }
            catch
            {
                foreach (var sufixo in movidos)
                    File.Move(Path.Combine(pasta, Path.GetFileName(arquivo) + sufixo), arquivo + sufixo);
                throw;
            }
        }
        /// <summary>
        /// UTC timestamp down to a tenth of a microsecond plus a GUID, so names are unique and sort
        /// newest first under ordinal comparison.
        /// </summary>
        private static string Sufixo()
        { return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"); }
        internal static string PastaBackup(string arquivo) { return Path.Combine(Path.GetDirectoryName(arquivo), "backup"); }
        internal static bool TemBancoPreservado(string arquivo) { return PastasPreservadas(arquivo).Length > 0; }
        /// <summary>
        /// Preserved folders beside the database that still hold at least one database file, newest
        /// first.
        /// </summary>
        private static string[] PastasPreservadas(string arquivo)
        { var pasta = Path.GetDirectoryName(arquivo); return Directory.Exists(pasta) ?
            Directory.GetDirectories(pasta, Path.GetFileName(arquivo) + ".preservado-*")
            .Where(p => ArquivosBanco.Any(s => File.Exists(Path.Combine(p, Path.GetFileName(arquivo) + s))))
            .OrderByDescending(p => p, StringComparer.Ordinal).ToArray() : new string[0]; }
        /// <summary>
        /// Preserved folders not yet marked revisado in the current database. With no current file,
        /// all of them are returned; opening an existing one may throw BancoOfflineCorrompido.
        /// </summary>
        internal static string[] PreservadosPendentes(string arquivo)
        { var preservados = PastasPreservadas(arquivo); if (!File.Exists(arquivo) || preservados.Length == 0) return preservados;
            // Marks are keyed by the folder's full path, as PastasPreservadas returns it.
            using (var d = new Diario(arquivo)) return preservados.Where(p => d.Q("SELECT valor FROM local WHERE chave=? AND valor='revisado'", Preservado + p).Count == 0).ToArray();
        }
        /// <summary>
        /// Returns an empty string when nothing is pending; otherwise the warning followed by one
        /// folder per line. When the current database is corrupt, every preserved folder is listed.
        /// </summary>
        internal static string AvisoRecuperacao(string arquivo)
        { string[] p; try { p = PreservadosPendentes(arquivo); } catch (BancoOfflineCorrompido) { p = PastasPreservadas(arquivo); }
            return p.Length == 0 ? "" : AvisoPreservado + "." + Environment.NewLine + string.Join(Environment.NewLine, p); }

        /// <summary>
        /// Null means nothing usable: either no file, or a file that fails the full integrity
        /// check, which also moves it aside. Otherwise returns the count of items awaiting
        /// attention.
        /// </summary>
        internal static int? ContarParaRestaurar(string arquivo)
        {
            if (!File.Exists(arquivo)) return null;
            try { using (var d = new Diario(arquivo, true)) return d.Aguardando(); }
            catch (BancoOfflineCorrompido) { return null; }
        }

        // Banco inteiro novo e sem gravar um único byte sobre o arquivo atual:
        // tudo é preparado em um arquivo temporário e conferido antes de trocar.
        internal static void ComecarBancoNovo(string arquivo)
        {
            // Refuses when the current database opens fine.
            if (ContarParaRestaurar(arquivo) != null) throw new IOException("O banco atual está funcionando.");
            var pastas = PastasPreservadas(arquivo);
            if (pastas.Length == 0) throw new IOException("Nenhum banco danificado foi encontrado.");
            // The new database is built under a temporary name and swapped in only once complete.
            var novo = arquivo + ".novo-" + Sufixo();
            try
            {
                using (var d = new Diario(novo))
                {
                    // Every preserved folder starts as pendente, so the recovery warning stays
                    // until each folder is imported or reviewed.
                    d.Transacao(() => { foreach (var p in pastas) d.RegistrarPreservado(p, "pendente"); return true; });
                    // A TRUNCATE checkpoint writes the WAL into the main file, and the first
                    // result column is 0 unless it was blocked. Only the main file is moved into
                    // place, so its content must be complete.
                    if (d.Q("PRAGMA wal_checkpoint(TRUNCATE)")[0][0] != "0") throw new IOException("Banco novo ocupado.");
                }
                // Whatever remains at the original path is itself preserved during the swap.
                TrocarBanco(arquivo, arquivo + ".preservado-" + Sufixo(), novo);
            }
            finally { File.Delete(novo); }
        }

        private void RegistrarPreservado(string pasta, string estado)
        { Q("INSERT OR REPLACE INTO local (chave, valor) VALUES (?, ?)", Preservado + pasta, estado); }

        /// <summary>
        /// The current user's SID, or the user name where the runtime gives no SID (Mono throws
        /// NotImplementedException).
        /// </summary>
        internal static string Usuario()
        {
            try { using (var usuario = System.Security.Principal.WindowsIdentity.GetCurrent()) return usuario.User.Value; }
            catch (NotImplementedException) { return Environment.UserName; }
        }

        // O acesso à pasta extra fica separado por máquina e usuário.
        internal static string PastaDasCopiasExtras(string pasta)
        {
            // An empty folder path means no extra copies and yields an empty path.
            if (pasta.Length == 0) return "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Hashes the machine name and the user (Usuario) with SHA-256; the first 12 bytes in
                // hex, 24 characters, name the subfolder, so each user on each machine gets a
                // separate one.
                var quem = System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + ":" + Usuario());
                return Path.Combine(pasta, "PRINOREN-" + BitConverter.ToString(sha.ComputeHash(quem), 0, 12).Replace("-", ""));
            }
        }

        /// <summary>
        /// Imports the unsent rows of a preserved folder into the current database and returns how
        /// many were added. The folder's files are copied to a temporary name and opened read-only,
        /// so the preserved originals are never touched.
        /// </summary>
        internal static int ImportarPreservado(string arquivo, string pasta)
        {
            // O arquivo vindo de outra máquina passa pelo mesmo filtro do início
            // do aplicativo antes de entrar na fila desta instalação.
            string leitura = arquivo + ".leitura-" + Sufixo(), origem = Path.Combine(pasta, Path.GetFileName(arquivo));
            List<string[]> pendencias, conciliacoes;
            try
            {
                // Copies the main file and any side files, so committed sales still in a WAL are
                // read too.
                foreach (var s in ArquivosBanco) if (File.Exists(origem + s)) File.Copy(origem + s, leitura + s);
                using (var lido = new Diario(leitura, false, true)) { pendencias = lido.LerPendencias(); conciliacoes = lido.LerConciliacoes(); }
            }
            catch (IOException erro) { throw new IOException("Não foi possível ler as vendas. O banco ficou preservado na pasta " + pasta, erro); }
            catch (UnauthorizedAccessException erro) { throw new IOException("Sem acesso às vendas. O banco ficou preservado na pasta " + pasta, erro); }
            finally { foreach (var s in ArquivosBanco) File.Delete(leitura + s); }
            // Rows, reconciliations and the revisado mark commit together. If any row fails
            // validation nothing is written, and the folder stays pending.
            using (var d = new Diario(arquivo)) return d.ImportarLinhas(pendencias, () => { d.ImportarConciliacoes(conciliacoes); d.RegistrarPreservado(pasta, "revisado"); });
        }

        /// <summary>
        /// Marks a folder reviewed without importing it, which removes it from
        /// PreservadosPendentes.
        /// </summary>
        internal static void RevisarPreservado(string arquivo, string pasta)
        {
            using (var d = new Diario(arquivo))
                d.RegistrarPreservado(pasta, "revisado");
        }

        /// <summary>
        /// The extra folder path is kept in a marker file beside the database; with no marker there
        /// is no extra folder.
        /// </summary>
        internal static string PastaExtra(string arquivo)
        {
            string marcador = arquivo + ".backup-pasta";
            return File.Exists(marcador) ? File.ReadAllText(marcador) : "";
        }
        /// <summary>
        /// An empty path disables extra copies. Otherwise the per-user subfolder is created first,
        /// so an unusable path fails before the marker is written.
        /// </summary>
        internal static void DefinirPastaExtra(string arquivo, string pasta)
        {
            if (pasta.Length > 0) Directory.CreateDirectory(PastaDasCopiasExtras(pasta));
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            GravarArquivo(arquivo + ".backup-pasta", Encoding.UTF8.GetBytes(pasta));
        }

        /// <summary>
        /// Takes a protected copy and returns true, or returns false when an automatic backup is
        /// not due. proteger replaces DPAPI for the current user.
        /// </summary>
        internal bool Backup(string arquivo, bool manual, bool aposVenda, Func<byte[], byte[]> proteger = null)
        {
            string pasta = PastaBackup(arquivo);
            string extra = PastaDasCopiasExtras(PastaExtra(arquivo)); var ultima = ListarCopias(arquivo, pasta).FirstOrDefault();
            // Manual backups and the first backup of a day always run.
            if (!manual && ultima != null && File.GetLastWriteTime(ultima).Date == DateTime.Today)
            {
                // This device's MAX(versao) serves as the count of operations recorded.
                var comandas = aposVenda ? long.Parse(Q("SELECT MAX(versao) FROM operacoes WHERE dispositivo=?", Dispositivo)[0][0]) : 0;
                // Example: a copy is taken after operations 1, 10 and 20, but not after 7. When
                // skipping, the newest copy is still mirrored to the extra folder if it is missing
                // there.
                if (!aposVenda || (comandas != 1 && comandas % VendasPorBackup != 0)) { if (extra.Length > 0 && !File.Exists(Path.Combine(extra, Path.GetFileName(ultima)))) GravarCopia(arquivo, extra, Path.GetFileName(ultima), File.ReadAllBytes(ultima)); return false; }
            }
            // Confere o arquivo principal antes de qualquer rotação.
            VerificarIntegridade("integrity_check");
            string nome = Path.GetFileName(arquivo) + "-" + Sufixo() + ".dpapi";
            // The plain snapshot sits beside the database and is deleted in the finally, whether
            // or not protection succeeds.
            string snapshot = Path.Combine(Path.GetDirectoryName(arquivo), ".snapshot-" + Guid.NewGuid().ToString("N"));
            byte[] protegida;
            try
            {
                // O SQLite copia o conteúdo consistente do WAL para a destino.
                nint copia;
                int r = Sqlite.sqlite3_open_v2(Encoding.UTF8.GetBytes(snapshot + "\0"), out copia,
                    6, IntPtr.Zero);
                try {
                    if (r != 0) throw new IOException("Não foi possível criar a cópia do banco.");
                    byte[] banco = Encoding.ASCII.GetBytes("main" + (char)0);
                    // SQLite's online backup API copies the main schema from this connection into
                    // the snapshot file.
                    nint bk = Sqlite.sqlite3_backup_init(copia, banco, db, banco);
                    if (bk == IntPtr.Zero) throw new IOException("Não foi possível iniciar a cópia do banco.");
                    // -1 copies all pages in one step, and SQLITE_DONE (101) means the copy is
                    // complete. A finish error replaces the step result, so a failed finish is
                    // never taken as success.
                    try { r = Sqlite.sqlite3_backup_step(bk, -1); }
                    finally {
                        int f = Sqlite.sqlite3_backup_finish(bk);
                        if (f != 0) r = f;
                    }
                    if (r != 101) throw new IOException("Cópia do SQLite incompleta. Tente novamente.");
                }
                finally { if (copia != IntPtr.Zero) Sqlite.sqlite3_close_v2(copia); }
                byte[] bytes = File.ReadAllBytes(snapshot);
                // Only the protected result is written to the backup folders, never the plain
                // bytes.
                protegida = proteger == null
                    ? System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)
                    : proteger(bytes);
            }
            finally { File.Delete(snapshot); }
            Directory.CreateDirectory(pasta);
            GravarCopia(arquivo, pasta, nome, protegida);
            // Pasta escolhida pode ser a própria pasta que já recebeu a cópia.
            if (extra.Length > 0 && !string.Equals(Path.GetFullPath(extra).TrimEnd('\\'), pasta, StringComparison.OrdinalIgnoreCase))
                GravarCopia(arquivo, extra, nome, protegida);
            return true;
        }
        /// <summary>
        /// Writes the file atomically, then deletes everything beyond the seven newest in that
        /// folder, so the new file survives rotation.
        /// </summary>
        private static void GravarCopia(string arquivo, string pasta, string nome, byte[] protegida)
        { GravarArquivo(Path.Combine(pasta, nome), protegida);
            foreach (var x in ListarCopias(arquivo, pasta).Skip(CopiasMantidas)) File.Delete(x); }
        /// <summary>
        /// Writes to a unique temporary file, flushes it to disk, then replaces or moves it onto
        /// the target, so readers see either the old or the new content. The finally removes the
        /// temporary file when an earlier step failed.
        /// </summary>
        internal static void GravarArquivo(string caminho, byte[] dados)
        { string temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { using (var f = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, System.IO.FileShare.None)) { f.Write(dados, 0, dados.Length); f.Flush(true); }
                if (File.Exists(caminho)) File.Replace(temporario, caminho, null); else File.Move(temporario, caminho); }
            finally { File.Delete(temporario); } }

        /// <summary>
        /// Replaces the database with the newest readable backup from the local or the extra folder
        /// and returns that backup's file name. When the current database opens, its unsent rows,
        /// reconciliations and review marks are merged into the chosen copy before the swap, and
        /// the old files go to a preserved folder.
        /// </summary>
        internal static string Restaurar(string arquivo, Func<byte[], byte[]> desproteger = null)
        {
            string temp = Path.Combine(Path.GetDirectoryName(arquivo), ".restaurar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                List<string[]> pendentes = new List<string[]>();
                var revisoes = new List<string[]>(); var conciliacoes = new List<string[]>();
                bool leuAtual = false;
                // A corrupt current database is moved to a preserved folder by this open itself,
                // and leuAtual stays false.
                if (File.Exists(arquivo)) { try { using (var atual = new Diario(arquivo, true))
                    { pendentes = atual.LerPendencias(); conciliacoes = atual.LerConciliacoes(); revisoes = atual.Q("SELECT chave, valor FROM local WHERE chave LIKE 'preservado:%'"); leuAtual = true; } }
                    catch (BancoOfflineCorrompido) { } }
                // Qualquer arquivo recusado aqui continua exatamente onde estava.
                string preservado = arquivo + ".preservado-" + Sufixo();
                // Both folders are merged and sorted newest first by file name.
                foreach (var copia in ListarCopias(arquivo, PastaBackup(arquivo)).Concat(ListarCopiasExtra(arquivo)).OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal))
                {
                    string pasta = Path.Combine(temp, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(pasta);
                    string tentativa = Path.Combine(pasta, Path.GetFileName(arquivo));
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(copia);
                        // Decrypting under another Windows account throws CryptographicException,
                        // and the loop moves on to the next copy.
                        bytes = desproteger == null ? System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser) : desproteger(bytes);
                        // A result shorter than the 100-byte SQLite header, or without its magic
                        // string, is skipped.
                        if (bytes.Length < 100 || Encoding.ASCII.GetString(bytes, 0, 16) != "SQLite format 3\0") continue;
                        File.WriteAllBytes(tentativa, bytes);
                        // The trial open runs the full integrity check and migrations. The copy
                        // gets a new device identity, so numbering starts again at 1 under it
                        // instead of reusing versions the old identity may have issued after the
                        // backup was taken. The LIMIT 0 query fails unless the expected columns
                        // exist.
                        using (var validar = new Diario(tentativa, true)) { validar.Q("UPDATE local SET valor=? WHERE chave='dispositivo'", "win-" + Guid.NewGuid().ToString("N")); validar.Q("SELECT id_operacao, dispositivo, versao, estado FROM operacoes LIMIT 0"); }
                    }
                    catch (IOException) { continue; } catch (System.Security.Cryptography.CryptographicException) { continue; } catch (UnauthorizedAccessException) { continue; }
                    // As pendências entram em uma única transação na cópia
                    // restaurada; a troca em si é atômica pelo mesmo helper dos preservados.
                    using (var restaurada = new Diario(tentativa))
                    {
                        // The previous database's preserved folder is marked revisado only when
                        // its rows were read, since in that case nothing in it is lost.
                        restaurada.ImportarLinhas(pendentes, () => { restaurada.ImportarConciliacoes(conciliacoes); foreach (var l in revisoes) restaurada.Q("INSERT OR REPLACE INTO local (chave, valor) VALUES (?, ?)", l[0], l[1]); restaurada.ConferirViasRestauradas(); if (leuAtual) restaurada.RegistrarPreservado(preservado, "revisado"); });
                        // Rechecked after the import, before anything moves.
                        restaurada.VerificarIntegridade("integrity_check");
                        // Only the main file moves into place, so the WAL is emptied into it
                        // first.
                        if (restaurada.Q("PRAGMA wal_checkpoint(TRUNCATE)")[0][0] != "0") throw new IOException("Cópia ocupada.");
                    }
                    TrocarBanco(arquivo, preservado, tentativa);
                    return Path.GetFileName(copia);
                }
                // Reached only when every copy was skipped; the current database is then
                // untouched.
                throw new IOException("Nenhuma cópia válida disponível para esta conta do Windows.");
            }
            finally { Directory.Delete(temp, true); }
        }

        /// <summary>
        /// Shape of a decrypted export: the store id and rows in the column order of LerPendencias.
        /// </summary>
        private sealed class PendenciasOffline { public string loja { get; set; } public string[][] operacoes { get; set; } }

        /// <summary>
        /// Exports every unresolved row, validating each one first, so an export never carries a
        /// body that an import would refuse.
        /// </summary>
        internal byte[] Exportar(string codigo)
        {
            // As pendências locais, inclusive antes do primeiro envio, saem em lote cifrado.
            var linhas = LerPendencias();
            if (linhas.Count == 0) throw new InvalidOperationException("Não há pendências para exportar.");
            foreach (var l in linhas) ValidarOperacao(l);
            var pacote = new { loja = LojaPiloto, operacoes = linhas };
            return PacoteOffline.Cifrar(Json().Serialize(pacote), codigo);
        }

        /// <summary>
        /// Raises the serializer's length limit to 16 MiB so large batches fit.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }

        /// <summary>
        /// Reverses Exportar and merges the rows through ImportarLinhas. A wrong store or an empty
        /// batch is refused.
        /// </summary>
        internal int Importar(byte[] pacote, string codigo)
        {
            var lote = Json().Deserialize<PendenciasOffline>(PacoteOffline.Decifrar(pacote, codigo));
            if (lote == null || lote.loja != LojaPiloto || lote.operacoes == null || lote.operacoes.Length == 0) throw new InvalidDataException("Pacote de pendências da Demo inválido.");
            return ImportarLinhas(lote.operacoes);
        }

        /// <summary>
        /// Reads unresolved rows as id, device, version, body, state and creation time, sorted by
        /// device and then version. It adapts to older files: without a dispositivo column the
        /// local identity is used, and missing recovery or reconciliation tables are left out of
        /// the query, so read-only copies of old files can still be imported.
        /// </summary>
        private List<string[]> LerPendencias()
        {
            string dispositivoOrigem = Q("PRAGMA table_info(operacoes)").All(c => c[1] != "dispositivo")
                ? "(SELECT valor FROM local WHERE chave='dispositivo')" : "dispositivo";
            bool temConciliacoes = Q("SELECT 1 FROM sqlite_master WHERE name='conciliacoes_offline' AND type='table'").Count > 0;
            var sql = "SELECT id_operacao, " + dispositivoOrigem + ", versao, corpo, estado, criado_em FROM operacoes WHERE " + Pendencias;
            if (temConciliacoes) sql += " AND NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=operacoes.id_operacao AND c.variante='')";
            // Recovery variants travel as conflito rows, so the receiving database flags them too.
            if (Q("SELECT 1 FROM sqlite_master WHERE name='conflitos_recuperacao' AND type='table'").Count > 0)
            { sql += " UNION ALL SELECT id_operacao, dispositivo, versao, corpo, 'conflito', criado_em FROM conflitos_recuperacao"; if (temConciliacoes) sql += " WHERE NOT EXISTS (SELECT 1 FROM conciliacoes_offline c WHERE c.id_operacao=conflitos_recuperacao.id_operacao AND c.variante=conflitos_recuperacao.corpo)"; }
            return Q(sql + " ORDER BY 2, 3");
        }
        /// <summary>
        /// Returns an empty list when the table does not exist.
        /// </summary>
        private List<string[]> LerConciliacoes()
        { return Q("SELECT 1 FROM sqlite_master WHERE name='conciliacoes_offline' AND type='table'").Count == 0 ? new List<string[]>() : Q("SELECT id_operacao,variante,acao,quem,quando,motivo FROM conciliacoes_offline"); }
        /// <summary>
        /// INSERT OR REPLACE keeps one row per id and variante, so importing the same
        /// reconciliation twice changes nothing.
        /// </summary>
        private void ImportarConciliacoes(IEnumerable<string[]> linhas)
        { foreach (var l in linhas) Q("INSERT OR REPLACE INTO conciliacoes_offline VALUES (?,?,?,?,?,?)", l[0], l[1], l[2], l[3], l[4], l[5]); }
        /// <summary>
        /// Merges rows in one transaction and returns how many were new, counting both operations
        /// and recovery variants. concluir runs last in the same transaction. Example: a batch with
        /// one identical, one differing and one new row returns 2; importing it again returns 0,
        /// since the new row is now identical and the variant is already stored.
        /// </summary>
        private int ImportarLinhas(IEnumerable<string[]> linhas, Action concluir = null)
        {
            return Transacao(() => {
                int n = 0;
                foreach (var l in linhas) {
                    ValidarOperacao(l);
                    // Matches on the same id, or on the same device and version, which catches two
                    // different bodies issued under one number.
                    var corrigida = Q("SELECT id_operacao, corpo FROM operacoes WHERE id_operacao=? OR (dispositivo=? AND versao=?)", l[0], l[1], long.Parse(l[2], System.Globalization.CultureInfo.InvariantCulture));
                    if (corrigida.Count > 0) {
                        bool igual = corrigida.Any(op => op[0] == l[0] && op[1] == l[3]);
                        if (!igual)
                        {
                            // INSERT OR IGNORE on id and body, together with changes(), counts a
                            // variant only the first time it is stored.
                            Q("INSERT OR IGNORE INTO conflitos_recuperacao VALUES (?, ?, ?, ?, ?)", l[0], l[1], long.Parse(l[2], System.Globalization.CultureInfo.InvariantCulture), l[3], l[5]);
                            n += int.Parse(Q("SELECT changes()")[0][0], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // Local copies still pendente or enviada become conflito when the bodies
                        // differ or the incoming row is itself in conflict; confirmed copies keep
                        // their state.
                        if (!igual || l[4] == "conflito") foreach (var op in corrigida) Q("UPDATE operacoes SET estado='conflito', atualizado_em=? WHERE id_operacao=? AND estado IN ('pendente','enviada')", Agora(), op[0]);
                        continue;
                    }
                    // The tipo column is rebuilt from acao_mesa, falling back to venda_balcao, and
                    // the incoming state is kept.
                    Q("INSERT INTO operacoes (id_operacao, dispositivo, versao, tipo, corpo, estado, criado_em, atualizado_em) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                        l[0], l[1], long.Parse(l[2], System.Globalization.CultureInfo.InvariantCulture),
                        ConflitoOffline.Ler(l[3]).ContainsKey("acao_mesa") ? "mesa_" + ConflitoOffline.Ler(l[3])["acao_mesa"] : "venda_balcao", l[3], l[4], l[5], Agora());
                    n++;
                }
                if (concluir != null) concluir();
                return n;
            });
        }

        // Campos fora do formato informado são rejeitados.
        private static Dictionary<string, object> Campos(object dados, params string[] permitidos)
        {
            // Null or non-object input fails as well.
            var d = dados as Dictionary<string, object>;
            if (d == null || d.Keys.Any(k => !permitidos.Contains(k))) throw new InvalidDataException("Há uma operação com campos fora do formato de transporte. Preserve o banco e procure o responsável pela Demo.");
            return d;
        }
        private static void ValidarOperacao(string[] linha)
        {
            // Checks a transported row before it touches the database. The row needs six fields: a
            // hyphenated GUID id; 'win-' plus a 32-digit GUID as device; a plain-digit version
            // from 1 to 2^53−1, the largest integer a double holds exactly; a state of pendente,
            // enviada or conflito; and a round-trip timestamp.
            Guid u; long versao;
            if (linha == null || linha.Length != 6 || !Guid.TryParseExact(linha[0], "D", out u) || linha[1] == null || !linha[1].StartsWith("win-", StringComparison.Ordinal) || !Guid.TryParseExact(linha[1].Substring(4), "N", out u) || !long.TryParse(linha[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out versao) || versao < 1 || versao > 9007199254740991 || !new[] { "pendente", "enviada", "conflito" }.Contains(linha[4]) || !DateTime.TryParseExact(linha[5], "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out _)) throw new InvalidDataException("Identificação de operação inválida.");
            var o = Json().DeserializeObject(linha[3]);
            // The body may hold only these keys; one unknown key rejects the whole row.
            var d = Campos(o, "id_operacao", "dispositivo", "versao", "itens", "pagamentos", "total_local_centavos", "observacoes", "via_local", "revisao_offline", "tipo", "mesa", "acao_mesa", "mesa_local_id", "versao_mesa", "depende_de", "subtotal_mesa", "servico_bps", "motivo", "itens_locais", "versao_autoridade");
            // Must be a whole number in the same range as versions.
            if (d.TryGetValue("versao_autoridade", out var v) && ((!(v is int) && !(v is long)) || Convert.ToInt64(v) < 1 || Convert.ToInt64(v) > 9007199254740991)) throw new InvalidDataException("Versão da autoridade offline inválida.");
            object acaoMesa;
            if (d.TryGetValue("acao_mesa", out acaoMesa))
            {
                var abrir = Equals(acaoMesa, "abrir");
                // Table rows need a number from 1 to 100, a GUID table id, and a numeric version,
                // subtotal and rate. An opening must carry its own id as table id and no
                // dependency, while every other action must depend on a GUID.
                if (!new[] { "abrir", "itens", "fechar", "cancelar" }.Contains(acaoMesa as string) || !(d["mesa"] is int) || (int)d["mesa"] < 1 || (int)d["mesa"] > 100 || !Guid.TryParseExact(d["mesa_local_id"] as string, "D", out u) || !Numero(d["versao_mesa"]) || !Numero(d["subtotal_mesa"]) || !Numero(d["servico_bps"]) || (abrir ? !Equals(d["mesa_local_id"], linha[0]) || d["depende_de"] != null : !Guid.TryParseExact(d["depende_de"] as string, "D", out u))) throw new InvalidDataException("Dependência de mesa inválida.");
            }
            object motivo;
            // A reason is allowed only on a cancel, and a cancel needs one: at least 5 characters
            // after trimming and at most 200 as given.
            if ((d.TryGetValue("motivo", out motivo) || Equals(acaoMesa, "cancelar")) && (!Equals(acaoMesa, "cancelar") || !(motivo is string) || ((string)motivo).Trim().Length < 5 || ((string)motivo).Length > 200)) throw new InvalidDataException("Motivo do cancelamento inválido.");
            object itensLocais;
            if (d.TryGetValue("itens_locais", out itensLocais))
            {
                // Local item copies are allowed only on item batches, at most 60, each with a
                // string id and name and an integer quantity and price.
                if (!Equals(acaoMesa, "itens") || !(itensLocais is System.Collections.IList) || ((System.Collections.IList)itensLocais).Count > 60) throw new InvalidDataException("Itens locais da mesa inválidos.");
                foreach (object item in (System.Collections.IList)itensLocais)
                {
                    var it = Campos(item, "produto_id", "quantidade", "nome", "preco_centavos");
                    if (!(it["produto_id"] is string) || !(it["nome"] is string) || !(it["quantidade"] is int) || !(it["preco_centavos"] is int)) throw new InvalidDataException("Item local da mesa inválido.");
                }
            }
            object revisao;
            if (d.TryGetValue("revisao_offline", out revisao))
            {
                var r = Campos(revisao, "origem", "anterior", "aceite");
                // The acceptance must be exactly 64 lowercase hex characters.
                if (!Guid.TryParseExact(r["origem"] as string, "D", out u) || !Numero(r["anterior"]) || !Regex.IsMatch(r["aceite"] as string ?? "", "^[0-9a-f]{64}$")) throw new InvalidDataException("Aceite da revisão inválido.");
            }
            object via; if (d.TryGetValue("via_local", out via) && !Equals(via, "impressa") && !Equals(via, "incerta")) throw new InvalidDataException("Estado da via offline inválido.");
            object observacoes; if (d.TryGetValue("observacoes", out observacoes) && (!(observacoes is string) || ((string)observacoes).Length > 500)) throw new InvalidDataException("Observações da venda inválidas.");
            // The body's id, device and version must equal the row's, so a row cannot be filed
            // under another identity.
            if (!Equals(d["id_operacao"], linha[0]) || !Equals(d["dispositivo"], linha[1]) || Convert.ToString(d["versao"], System.Globalization.CultureInfo.InvariantCulture) != linha[2]) throw new InvalidDataException("Identificação divergente no corpo da operação.");
            // itens and pagamentos must both be present. Items carry only a string product and an
            // integer quantity; payments carry only a string form and a numeric value.
            foreach (object item in (System.Collections.IEnumerable)d["itens"])
            {
                var i = Campos(item, "produto_id", "quantidade");
                if (!(i["produto_id"] is string) || !(i["quantidade"] is int)) throw new InvalidDataException("Item inválido.");
            }
            foreach (object item in (System.Collections.IEnumerable)d["pagamentos"])
            {
                var p = Campos(item, "forma", "valor");
                if (!(p["forma"] is string) || !Numero(p["valor"])) throw new InvalidDataException("Pagamento inválido.");
            }
            if (d.ContainsKey("total_local_centavos") && !Numero(d["total_local_centavos"])) throw new InvalidDataException("Total inválido.");
        }
        // Dinheiro sem ponto flutuante.
        private static bool Numero(object valor) { return valor is int || valor is long || valor is decimal; }
    }
}
