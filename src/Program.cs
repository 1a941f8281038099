/*
 * Runs the tray program's main window, where the user manages linked shops, picks a Windows
 * printer, paper width and font size for each shop or as the default, pairs new shops and sends
 * test tickets. The agent is created only in the Shown handler, after the config loads. From then
 * on a 5-second timer runs agent.Tick off the UI thread and refreshes the shop rows. A separate
 * 15-second timer calls SincronizarOffline for the demo shop's link, which backs up the local
 * journal, prints pending tickets, downloads the offline menu and sends pending sales. The flags
 * busy, loading, sincronizando and preparandoOffline keep timer ticks, button clicks and offline
 * windows from overlapping, so each entry point checks them before it starts work.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalteNix
{
    /// <summary>
    /// The window only hides on a user close unless exiting is set, so the form lasts for the whole
    /// session and the tray menu is the way back in.
    /// </summary>
    internal sealed class MainForm : 
        JanelaPrinoren
    {
        /// <summary>
        /// Holds installed Windows printer names; RefreshPrinters rebuilds the items and
        /// ShowSettings selects the chosen shop's printer or the default one.
        /// </summary>
        private readonly ComboBox printers = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            AccessibleName = "Impressora"
        };
        /// <summary>
        /// Items are boxed ints, so ReadSettings casts SelectedItem straight to int and
        /// Config.Width values are matched as ints.
        /// </summary>
        private readonly ComboBox widths = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            AccessibleName = "Largura do papel"
        };
        /// <summary>
        /// Index order is the mapping to stored Letra codes: 0 normal, 1 intermediaria, 2 grande;
        /// the Shown handler, ShowSettings and ReadSettings all repeat it.
        /// </summary>
        private readonly ComboBox letras = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            AccessibleName = "Tamanho da letra das comandas"
        };
        /// <summary>
        /// Each row's Tag is the ShopLink it shows, read back by SelectedShop and UpdateShops;
        /// single selection means the editor targets at most one shop at a time.
        /// </summary>
        private readonly ListView shops = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Dock = DockStyle.Fill,
            Height = 140,
            AccessibleName = "Lojas vinculadas"
        };
        private readonly Button unlink = new Button { Text = "&Desvincular loja", AutoSize = true, Enabled = false };
        private readonly CheckBox startup = new CheckBox { Text = "Iniciar com o &Windows", AutoSize = true };
        private readonly Button print = new Button { Text = "&Imprimir teste", Dock = DockStyle.Fill, Height = 40 };
        private readonly Label status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Text = "Sem vínculo. Gere um código no painel."
        };
        private readonly NotifyIcon tray;
        /// <summary>
        /// Kept as a field so PrintTest can disable it together with the print button while a test
        /// is being sent.
        /// </summary>
        private readonly ToolStripMenuItem testMenu;
        /// <summary>
        /// Disabled status entry at the top of the tray menu; UpdateShops rewrites it, for example
        /// 2 connected of 3 links gives the text with 2 and 3.
        /// </summary>
        private readonly ToolStripMenuItem agentMenu = new ToolStripMenuItem("Sem vínculo") { Enabled = false };
        /// <summary>
        /// Default printer settings are stored here, and the agent's protected store agente.dpapi
        /// is placed in the same folder.
        /// </summary>
        private readonly string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteNix", "config.txt");
        private readonly TextBox code = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Código de vínculo", UseSystemPasswordChar = true };
        /// <summary>
        /// Starts at 5 s, drops to 1 s right after pairing, and after each tick becomes
        /// agent.Seconds times 1000, so the agent sets its own polling rate.
        /// </summary>
        private readonly System.Windows.Forms.Timer agentTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Non-null only while its modal dialog runs; the finally blocks in the open methods clear
        /// it, and other entry points check it to avoid a second window.
        /// </summary>
        private VendaOfflineForm vendaOffline;
        private NovoPedidoOfflineForm novoPedidoOffline;
        private readonly ToolStripMenuItem vendaOfflineMenu = new ToolStripMenuItem("Venda offline (Demo)") { Visible = false };
        private readonly ToolStripMenuItem prepararOfflineMenu = new ToolStripMenuItem("Preparar contingência (Demo)") { Visible = false };
        private readonly ToolStripMenuItem mesasOfflineMenu = new ToolStripMenuItem("Mesas offline (Demo)") { Visible = false };
        private readonly ToolStripMenuItem suporteOfflineMenu = new ToolStripMenuItem("Recuperação offline (Demo)") { Visible = false };
        /// <summary>
        /// True while PrepararContingencia waits for the server; SincronizarOffline returns early
        /// during that time.
        /// </summary>
        private bool preparandoOffline;
        /// <summary>
        /// True only when the order window was opened by a Queda panel action, so a later
        /// Reconectou closes it only in that case.
        /// </summary>
        private bool abriuOfflineAutomaticamente;
        /// <summary>
        /// UTC time after which SincronizarOffline downloads the menu again; DateTime.MinValue
        /// forces a download on the next run.
        /// </summary>
        private DateTime proximaCopia;
        private readonly Label offline = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Visible = false };
        private readonly System.Windows.Forms.Timer offlineTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Last class returned by the offline sync, such as online, sessao or internet;
        /// MotivoContingencia and the next sync read it.
        /// </summary>
        private string estadoOffline = "sem-pendencias";
        private bool sincronizando;
        /// <summary>
        /// Makes the 24-hour pending-sales balloon show only once per program run.
        /// </summary>
        private bool avisouPendencias;
        /// <summary>
        /// Set by AvisarCorrupcao so the damaged-database prompt appears once; each successful
        /// journal open in SincronizarOffline clears it.
        /// </summary>
        private bool avisouCorrupcao;
        private Agent agent;
        private Config config = new Config();
        /// <summary>
        /// Starts true so control events raised while the combos and checkbox are filled in are
        /// ignored; the Shown handler clears it after the printers are listed.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Set during pairing, agent ticks, unlinking and test prints; Ready and SincronizarOffline
        /// back off while it is true.
        /// </summary>
        private bool busy;
        private bool exiting;
        /// <summary>
        /// Grants the recovery window's conflict actions; set only from a confirmed reconciliation
        /// check and cleared when no panel cookie exists or a reconciliation call fails.
        /// </summary>
        private bool conciliacaoAutorizada;
        /// <summary>
        /// Null until the first sync; records whether the last sync used the terminal credential,
        /// so switching between credential and panel cookie forces a fresh menu download.
        /// </summary>
        private bool? ultimaConsultaTerminal;

        /// <summary>
        /// Builds every control in one column and wires the handlers, but leaves loading the config
        /// and creating the agent to Shown; hidden true keeps the window in the tray from the
        /// start.
        /// </summary>
        internal MainForm(bool hidden)
        {
            this.Text = "PRINOREN";
            this.ClientSize = new Size(820, 730);
            this.MinimumSize = new Size(480, 400);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = ColorTranslator.FromHtml("#FFFFFF");
            this.ForeColor = ColorTranslator.FromHtml("#0F172A");
            this.Font = new Font("Arial", 12f);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                AutoScroll = true
            };
            root.Controls.Add(new Label { Text = "&Lojas vinculadas", AutoSize = true });
            shops.Columns.Add("Loja", 145);
            shops.Columns.Add("Situação", 180);
            shops.Columns.Add("Impressora e papel", 175);
            shops.Columns.Add("Última via", 255);
            root.Controls.Add(shops);
            root.Controls.Add(unlink);
            // ReloadShops sets loading while it rebuilds rows and then calls ShowSettings once
            // itself, so this handler does not run once per row.
            shops.SelectedIndexChanged += delegate { if (!loading) ShowSettings(); };
            unlink.Click += delegate { UnlinkSelected(); };
            root.Controls.Add(new Label { Text = "Imp&ressora do Windows", AutoSize = true });
            root.Controls.Add(printers);
            var refresh = new Button { Text = "&Atualizar lista", AutoSize = true };
            root.Controls.Add(refresh);
            root.Controls.Add(new Label {
                Text = "Lar&gura do papel (mm)",
                AutoSize = true
            });
            root.Controls.Add(widths);
            root.Controls.Add(new Label { Text = "&Tamanho da letra das comandas", AutoSize = true });
            root.Controls.Add(letras);
            letras.Items.AddRange(new object[] { "Normal", "Intermediária", "Grande (dobro)" });
            letras.SelectedIndex = 0;
            var save = new Button { Text = "&Salvar impressora e papel", AutoSize = true };
            save.Click += delegate { SaveSettings(); };
            root.Controls.Add(save);
            root.Controls.Add(startup);
            root.Controls.Add(print);
            root.Controls.Add(status);
            Controls.Add(root);
            var pairLabel = new Label {
                Text = "Código de vínculo (5 minutos)",
                AutoSize = true
            };
            root.Controls.Add(pairLabel);
            root.Controls.Add(code);
            var pair = new Button { Text = "&Vincular outra loja", AutoSize = true };
            root.Controls.Add(pair);
            var panel = new Button { Text = "Abrir &painel PRINOREN", AutoSize = true };
            root.Controls.Add(panel);
            root.Controls.Add(offline);
            // Runs from construction; SincronizarOffline returns at once until the demo shop is
            // linked.
            offlineTimer.Tick += async delegate { await SincronizarOffline(); };
            offlineTimer.Start();
            panel.Click += delegate { Painel.Abrir(false, AcaoDoPainel, MotivoContingencia); };
            pair.Click += async delegate
            {
                // Pairing needs the agent and a non-busy form, and it waits for a running demo
                // sync instead of overlapping it.
                if (agent == null || !Ready()) return;
                if (sincronizando)
                {
                    status.Text = "Aguarde a sincronização da Demo e tente novamente.";
                    return;
                }
                Config settings;
                // An ArgumentException from ReadSettings is shown as it is, and pairing stops
                // before busy is set.
                try { settings = ReadSettings(); }
                catch (ArgumentException err) { ShowError(err.Message); return; }
                busy = true;
                pair.Enabled = false;
                var token = code.Text.Trim();
                try
                {
                    // The new link is created with the printer, width and font currently on
                    // screen.
                    var link = await Task.Run(() => agent.Pair(token, settings));
                    code.Clear();
                    ReloadShops(link);
                    status.Text = "Loja vinculada. Aguardando consulta.";
                    // Polls again after one second so the new shop's status appears soon; the next
                    // tick replaces this with agent.Seconds.
                    agentTimer.Interval = 1000;
                }
                catch (InvalidOperationException err) { ShowError(err.Message); }
                catch (Exception) { ShowError("Não foi possível vincular. Copie o código completo ou gere um novo código no painel."); }
                finally { busy = false; pair.Enabled = true; }
            };
            agentTimer.Tick += async delegate
            {
                // Ticks that arrive while busy are dropped, not queued, so agent.Tick never runs
                // twice at once.
                if (busy || loading || agent == null) return;
                busy = true;
                try { await Task.Run(() => agent.Tick()); UpdateShops(); agentTimer.Interval = agent.Seconds * 1000; }
                finally { busy = false; }
            };
            widths.Items.AddRange(new object[] { 58, 80 });
            // 80 mm is the default width until the saved config or a shop's settings replace it.
            widths.SelectedItem = 80;
            refresh.Click += async delegate { await RefreshPrinters(); };
            print.Click += async delegate { await PrintTest(); };
            startup.CheckedChanged += delegate
            {
                if (loading) return;
                try { Startup.Set(startup.Checked); }
                catch (Exception err)
                {
                    // Flips the box back with loading set so this handler ignores its own change,
                    // keeping the checkbox equal to the real startup setting.
                    loading = true;
                    startup.Checked = !startup.Checked;
                    loading = false;
                    ShowError("Não foi possível alterar o início com o Windows. " + err.Message);
                }
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add(agentMenu);
            menu.Items.Add("Abrir painel", null, delegate { Painel.Abrir(false, AcaoDoPainel, MotivoContingencia); });
            menu.Items.Add(prepararOfflineMenu);
            prepararOfflineMenu.Click += async delegate { await PrepararContingencia(); };
            menu.Items.Add(vendaOfflineMenu);
            vendaOfflineMenu.Click += delegate { AbrirVendaOffline(); };
            menu.Items.Add(mesasOfflineMenu);
            mesasOfflineMenu.Click += delegate { AbrirVendaOffline(false, true); };
            menu.Items.Add(suporteOfflineMenu);
            suporteOfflineMenu.Click += delegate { AbrirSuporteOffline(); };
            menu.Items.Add("Impressão e vínculos", null, delegate { Open(); });
            // Opens the window first so the confirmation and status text of the test are visible.
            testMenu = new ToolStripMenuItem("Testar impressão", null, async delegate { Open(); await PrintTest(); });
            menu.Items.Add(testMenu);
            menu.Items.Add("Sair", null, delegate
            {
                // Exit happens only after ConfirmarSaidaOffline accepts; exiting lets FormClosing
                // skip hiding.
                if (ConfirmarSaidaOffline()) { exiting = true; Close(); }
            });
            tray = new NotifyIcon
            {
                Icon = Marca,
                Text = "PRINOREN",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += delegate { Painel.Abrir(false, AcaoDoPainel, MotivoContingencia); };
            this.Shown += (async delegate
            {
                // Hides before the slower loading steps when the program starts in the tray.
                if (hidden) Hide();
                // A failed read keeps the empty default Config, and startup continues.
                try { config = Config.Load(configPath); }
                catch (Exception err) { ShowError("Não foi possível ler a configuração. " + err.Message); }
                widths.SelectedItem = config.Width;
                letras.SelectedIndex = config.Letra == "grande" ? 2 : config.Letra == "intermediaria" ? 1 : 0;
                try { startup.Checked = Startup.Enabled(); }
                catch (Exception err) { ShowError(err.Message); }
                // Printers are listed before loading is cleared, so restoring the saved selection
                // triggers no save or reload.
                await RefreshPrinters();
                loading = false;
                try
                {
                    var store = Path.Combine(Path.GetDirectoryName(configPath), "agente.dpapi");
                    // The clock passed to the agent is Unix time in milliseconds, counted from the
                    // Unix epoch in UTC.
                    agent = new Agent(store, new PrintServer(), RawPrinter.Send, () =>
                        (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, config);
                    ReloadShops(agent.Links.FirstOrDefault());
                    status.Text = agent.Links.Count == 0
                        ? "Sem vínculo. Gere um código no painel."
                        : "Selecione uma loja para ajustar a impressora.";
                    agentTimer.Start();
                }
                catch (Exception)
                {
                    // The agent stays null on failure, so the timers, pairing and unlinking all do
                    // nothing.
                    ShowError("Não foi possível ler a fila protegida. Use a mesma conta do Windows. Não apague a fila antes de conferir o papel e o painel.");
                }
                // When the program is not started hidden and Painel.Abrir with true returns true,
                // the settings window is hidden again.
                if (!hidden && Painel.Abrir(true, AcaoDoPainel, MotivoContingencia)) Hide();
            });
            this.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Only a user close becomes a hide; the exit menu, Windows shutdown and other
                // reasons let the form close.
                if (exiting || e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                this.Hide();
            };
            this.FormClosed += delegate
            {
                // The timers and tray icon are released here, so the tray icon does not remain
                // after exit.
                agentTimer.Stop();
                agentTimer.Dispose();
                offlineTimer.Dispose();
                tray.Dispose();
            };
        }

        /// <summary>
        /// The demo shop's link, found by its fixed loja_id; null before the agent exists or when
        /// the demo is not linked.
        /// </summary>
        ShopLink TerminalDemo
        {
            get { return agent == null ? null : agent.Links.FirstOrDefault(l => l.loja_id == "prinoren-demo"); }
        }

        bool DemoVinculada
        {
            get { return TerminalDemo != null; }
        }

        /// <summary>
        /// Base64 SHA-256 of the endpoint from Agent.Endpoint, a bar and the credential; a
        /// different endpoint or credential gives a different key, so stored authority from another
        /// link is not found.
        /// </summary>
        static string ChaveTerminal(ShopLink link)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Agent.Endpoint(link.endpoint) + "|" + link.credencial)));
        }

        /// <summary>
        /// Returns null when offline sales may proceed, otherwise a reason code checked in order:
        /// no demo link, a session-type sync state, no menu, an expired menu, then authority.
        /// Example: a valid menu with versao_autoridade 6 while the stored authority is 6 gives
        /// null; if the stored authority is 0 or 7 it gives autoridade.
        /// </summary>
        string MotivoContingencia(Diario d)
        {
            var demo = TerminalDemo;
            if (demo == null)
                return "desabilitada";
            if (estadoOffline == "sessao" || estadoOffline == "autorizacao" || estadoOffline == "terminal")
                return "sessao";
            var cardapio = d.LerCardapio();
            if (cardapio == null)
                return d.SessaoOfflineInvalidada() ? "sessao" : "ausente";
            if (cardapio.Validade <= DateTimeOffset.UtcNow)
                return "vencida";
            var autoridade = d.Autoridade(ChaveTerminal(demo));
            return autoridade > 0 && cardapio.versao_autoridade == autoridade ? null : "autoridade";
        }

        /// <summary>
        /// Opens the journal only when its file exists, and maps any failure to open or read it to
        /// dados.
        /// </summary>
        string MotivoContingencia()
        {
            if (!DemoVinculada)
                return "desabilitada";
            var caminho = Diario.Caminho("prinoren-demo");
            if (!File.Exists(caminho))
                return "ausente";
            try
            {
                using (var d = new Diario(caminho, false, true))
                    return MotivoContingencia(d);
            }
            catch (Exception)
            {
                return "dados";
            }
        }

        /// <summary>
        /// Asks the server to grant offline authority to this computer and stores the returned
        /// version under this terminal's key. It refuses while another offline action or window is
        /// active, and it asks the user first with No as the default.
        /// </summary>
        async Task PrepararContingencia()
        {
            var demo = TerminalDemo;
            if (demo == null || preparandoOffline || vendaOffline != null || novoPedidoOffline != null)
                return;
            if (MessageBox.Show("Reservar a contingência da Prinoren Demo para este computador? Use apenas o terminal designado para o teste.", "PRINOREN",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            preparandoOffline = true;
            prepararOfflineMenu.Enabled = false;
            try
            {
                var url = new Uri(new Uri(Agent.Endpoint(demo.endpoint)), "/api/admin/pdv/autoridade-offline");
                var resposta = await Task.Run(() => Sinc.EnviarHttp(url, null, "{\"contingencia\":true,\"acao\":\"reivindicar\"}", demo.credencial));
                var corpo = ConflitoOffline.Ler(resposta.Item2);
                object estado, versao;
                long autoridade;
                // A grant counts only with HTTP 200, estado ativa and a positive numeric
                // versao_autoridade; anything else shows a refusal and stores nothing.
                if (resposta.Item1 != 200 || !corpo.TryGetValue("estado", out estado) || !Equals(estado, "ativa") || !corpo.TryGetValue("versao_autoridade", out versao) || !long.TryParse(Convert.ToString(versao), out autoridade) || autoridade <= 0)
                {
                    MessageBox.Show("O servidor não concedeu a contingência. Confira o vínculo e a liberação da Demo com a gerência.", "PRINOREN");
                    return;
                }
                using (var diario = new Diario(Diario.Caminho("prinoren-demo"), false)) diario.GuardarAutoridade(ChaveTerminal(demo), autoridade);
                // Forces a menu download, because MotivoContingencia needs a menu whose
                // versao_autoridade equals the new authority.
                proximaCopia = DateTime.MinValue;
            }
            catch (Exception)
            {
                MessageBox.Show("Não foi possível preparar a contingência. Confira a conexão e tente novamente.", "PRINOREN");
                return;
            }
            finally
            {
                preparandoOffline = false;
                prepararOfflineMenu.Enabled = true;
            }
            // Runs after finally has cleared preparandoOffline, since SincronizarOffline returns
            // early while that flag is set; the result message then tells whether the menu already
            // matches.
            await SincronizarOffline();
            MessageBox.Show(MotivoContingencia() == null ? "Contingência da Demo pronta neste computador." : "Autoridade concedida. Aguarde a sincronização dos dados da Demo antes de desconectar.", "PRINOREN");
        }

        /// <summary>
        /// BeginInvoke queues the action on the form's thread, whichever thread the panel raises it
        /// from; offline actions are ignored without a demo link.
        /// </summary>
        private void AcaoDoPainel(PainelLinks.Acao acao)
        {
            BeginInvoke(new Action(async () =>
            {
                if (acao == PainelLinks.Acao.Impressora)
                    Open();
                if (acao == PainelLinks.Acao.Offline && DemoVinculada)
                    AbrirVendaOffline();
                if (acao == PainelLinks.Acao.Queda && DemoVinculada)
                    AbrirVendaOffline(true);
                if (acao == PainelLinks.Acao.Reconectou)
                {
                    // A reconnect closes the order window only if it was opened automatically and
                    // the window reports it can return to the panel, then syncs at once.
                    if (abriuOfflineAutomaticamente && novoPedidoOffline != null && novoPedidoOffline.PodeVoltarAoPainel)
                        novoPedidoOffline.Close();
                    await SincronizarOffline();
                }
            }));
        }

        /// <summary>
        /// Opens the modal offline order window. The motivo function gives it the stored authority
        /// when MotivoContingencia allows sales, and 0 otherwise. The early return keeps a single
        /// offline window open.
        /// </summary>
        void AbrirVendaOffline(bool automatico = false, bool abrirMesas = false)
        {
            if (!DemoVinculada || vendaOffline != null || novoPedidoOffline != null)
                return;
            Func<Diario, long> motivo = d => MotivoContingencia(d) == null ? d.Autoridade(ChaveTerminal(TerminalDemo)) : 0;
            Action sincronizar = async () => await SincronizarOffline();
            using (var janela = new NovoPedidoOfflineForm(motivo, sincronizar, abrirMesas))
            {
                novoPedidoOffline = janela;
                abriuOfflineAutomaticamente = automatico;
                // Syncs when the window appears so it starts from fresh menu and queue data.
                janela.Shown += async delegate { await SincronizarOffline(); };
                try { janela.ShowDialog(); }
                finally { novoPedidoOffline = null; abriuOfflineAutomaticamente = false; }
            }
        }

        /// <summary>
        /// Opens the modal recovery window. Its callbacks let it trigger a sync, check that the
        /// demo is linked and no sync is running, request a reprint and run reconciliation.
        /// </summary>
        void AbrirSuporteOffline()
        {
            if (!DemoVinculada || vendaOffline != null || novoPedidoOffline != null)
                return;
            var janela = new VendaOfflineForm(
                async () => await SincronizarOffline(),
                () => DemoVinculada && !sincronizando,
                reimprimir => SincronizarOffline(reimprimir),
                ConciliarOffline);
            using (janela)
            {
                vendaOffline = janela;
                // Shows the journal state at once, then forces a menu download so the
                // reconciliation permission is checked while this window is open.
                janela.Shown += async delegate
                {
                    try
                    {
                        using (var d = new Diario(Diario.Caminho("prinoren-demo"), false))
                            MostrarOffline(d, estadoOffline);
                        proximaCopia = DateTime.MinValue;
                        await SincronizarOffline();
                    }
                    catch (IOException err)
                    {
                        janela.Atualizar(err.Message, null);
                        // Any IOException is shown in the window, and a BancoOfflineCorrompido
                        // also starts the corruption prompt, which skips the question because this
                        // window is already open.
                        if (err is BancoOfflineCorrompido) AvisarCorrupcao();
                    }
                };
                try { janela.ShowDialog(); }
                finally { vendaOffline = null; }
            }
        }

        /// <summary>
        /// Updates the summary label and, when the recovery window is open, its menu, tickets and
        /// conflicts; conflicts can be acted on only online, with the demo linked and
        /// reconciliation granted.
        /// </summary>
        private void MostrarOffline(Diario d, string estado)
        {
            offline.Text = Sinc.Resumo(d, estado);
            if (vendaOffline != null && !vendaOffline.IsDisposed)
            {
                vendaOffline.Atualizar(offline.Text, d.LerCardapio());
                vendaOffline.AtualizarVias(d.Vias());
                vendaOffline.AtualizarConflitos(d.Conflitos(), DemoVinculada && estado == "online" && conciliacaoAutorizada);
            }
        }

        /// <summary>
        /// Sends a reconciliation body with the panel cookie, not the terminal credential, and
        /// returns null when the demo is unavailable, a sync is running or no cookie exists. Any
        /// result other than 400, 409 or a confirmed class withdraws permission and forces a menu
        /// download, so the next sync checks permission again.
        /// </summary>
        async Task<Tuple<int, string>> ConciliarOffline(string corpo)
        {
            var demo = DemoVinculada && !sincronizando ? TerminalDemo : null;
            if (demo == null) return null;
            var cookie = await Painel.Cookies();
            if (cookie == null || !DemoVinculada) return null;
            var rota = new Uri(new Uri("https://app.prinoren.example/admin/"), "/api/admin/pdv/conciliar-offline");
            var resultado = await Task.Run(() => ConsultarConciliacao(rota, cookie, corpo));
            if (resultado == null
                || (resultado.Item1 != 400 && resultado.Item1 != 409 && Sinc.Classificar(resultado.Item1, resultado.Item2, false) != "confirmada"))
            {
                conciliacaoAutorizada = false;
                proximaCopia = DateTime.MinValue;
            }
            return resultado;
        }

        /// <summary>
        /// Network failures and timeouts become null, so callers treat them like a missing result
        /// instead of an exception.
        /// </summary>
        static Tuple<int, string> ConsultarConciliacao(Uri rota, string cookie, string corpo)
        {
            try { return Sinc.EnviarHttp(rota, cookie, corpo, null); }
            catch (System.Net.Http.HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
        }

        /// <summary>
        /// Allows exit at once when nothing offline is pending; it blocks exit during recovery and
        /// otherwise asks with No as the default, including when the check itself fails.
        /// </summary>
        bool ConfirmarSaidaOffline()
        {
            if (vendaOffline != null && vendaOffline.EmRecuperacao)
                return false;
            var caminho = Diario.Caminho("prinoren-demo");
            string mensagem;
            try
            {
                // With no demo link, no journal file and no preserved database, there is nothing
                // to check.
                if (!DemoVinculada && !File.Exists(caminho) && !Diario.TemBancoPreservado(caminho)) return true;
                using (var d = new Diario(caminho, false))
                {
                    var pendentes = d.Aguardando();
                    if (pendentes == 0) return true;
                    mensagem = "Há " + pendentes + " venda(s) offline pendente(s) ou em conflito.";
                }
            }
            catch (Exception)
            {
                mensagem = "Não foi possível conferir se há vendas offline pendentes.";
            }
            return MessageBox.Show(mensagem + " Deseja sair mesmo assim? Escolha Não para manter o PRINOREN aberto.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Prompts once per corruption episode; if the recovery window is already open only the
        /// flag is set, and the question is queued with BeginInvoke so the sync in progress can
        /// finish.
        /// </summary>
        void AvisarCorrupcao()
        {
            if (avisouCorrupcao)
                return;
            avisouCorrupcao = true;
            if (vendaOffline != null)
                return;
            BeginInvoke(new Action(delegate
            {
                if (DemoVinculada && MessageBox.Show(
                    "O banco offline está danificado. Os arquivos originais foram preservados. Abrir a tela de recuperação?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    AbrirSuporteOffline();
            }));
        }

        /// <summary>
        /// Runs one offline cycle for the demo shop: back up the journal, print pending tickets,
        /// download the menu when due and send pending sales. It skips when another cycle, a busy
        /// action, a preparation or a recovery is running, and the finally always clears
        /// sincronizando.
        /// </summary>
        async Task SincronizarOffline(string reimprimir = null)
        {
            var caminho = Diario.Caminho("prinoren-demo");
            if (sincronizando || busy || preparandoOffline || !DemoVinculada || (vendaOffline != null && vendaOffline.EmRecuperacao))
                return;
            sincronizando = true;
            offline.Visible = true;
            try
            {
                using (var d = new Diario(caminho, false))
                {
                    // Reaching an open journal means it is readable again, so a later corruption
                    // can prompt once more.
                    avisouCorrupcao = false;
                    if (!avisouPendencias)
                    {
                        avisouPendencias = true;
                        if (d.PendenciasAntigas() > 0)
                            tray.ShowBalloonTip(10000, "Vendas offline da Demo",
                                "Há vendas pendentes ou em conflito há mais de 24 horas. Confira a fila antes de atualizar ou trocar de computador.",
                                ToolTipIcon.Warning);
                    }
                    var aviso = "";
                    // The backup runs first; a failure does not stop the cycle and is only
                    // appended to the status text at the end.
                    try { d.Backup(caminho, false, false); }
                    catch (Exception) { aviso = " O backup falhou. Confira a pasta e tente Fazer backup agora."; }
                    var demo = agent.Links.First(l => l.loja_id == "prinoren-demo");
                    var comCredencial = false;
                    // Prints pending tickets on a worker thread; reimprimir is passed through from
                    // the recovery window's reprint request.
                    await Task.Run(() => d.ImprimirVias(demo, RawPrinter.SendOffline, reimprimir));
                    MostrarOffline(d, estadoOffline);
                    string cookie = await Painel.Cookies();
                    // Without a panel cookie the terminal credential is used, and reconciliation
                    // permission is withdrawn because it needs the cookie.
                    comCredencial = cookie == null;
                    if (comCredencial) conciliacaoAutorizada = false;
                    if (DemoVinculada)
                    {
                        var chave = ChaveTerminal(demo);
                        var autoridade = d.Autoridade(chave);
                        // The terminal credential is also used whenever this computer holds
                        // authority, even if a cookie exists.
                        var usarTerminal = comCredencial || autoridade > 0;
                        var basePainel = new Uri(usarTerminal ? Agent.Endpoint(demo.endpoint) : "https://app.prinoren.example/admin/");
                        Uri rota;
                        var token = usarTerminal ? demo.credencial : null;
                        // A download is due when the credential type changed, the five-minute
                        // interval passed, the last state was not online, or no menu is stored.
                        // Example: last sync by cookie and now by terminal gives true at once.
                        var atualizar = ultimaConsultaTerminal != usarTerminal
                            || DateTime.UtcNow >= proximaCopia || (estadoOffline != "online" && estadoOffline != "sessao-conciliacao") || d.LerCardapio() == null;
                        // Pending or sent sales force a sync even when no menu download is due.
                        var haPendentes = d.Contar("pendente,enviada") > 0;
                        if (atualizar || haPendentes)
                        {
                            // Permission is checked only with a cookie, during a download, and
                            // while the recovery window is open.
                            var checarConciliacao = !comCredencial && atualizar && vendaOffline != null;
                            Tuple<int, string> permissaoConciliacao = null;
                            MostrarOffline(d, "sincronizando");
                            // Runs on a worker thread and returns the state class; the first
                            // non-confirmed result from the menu download ends the cycle before
                            // any sales are sent.
                            Func<Task<string>> sincronizar = async delegate
                            {
                                if (atualizar)
                                {
                                    try
                                    {
                                        var resposta = await Task.Run(() => Sinc.EnviarHttp(
                                            new Uri(basePainel, "/api/admin/pdv/cardapio-offline"), usarTerminal ? null : cookie, null, token));
                                        var classe = Sinc.Classificar(resposta.Item1, resposta.Item2, usarTerminal);
                                        if (classe != "confirmada")
                                        {
                                            // Access failures clear the menu, so
                                            // MotivoContingencia then reports sessao or ausente
                                            // and offline sales stop.
                                            if (classe == "autorizacao" || classe == "sessao" || classe == "terminal")
                                                d.InvalidarCardapio();
                                            // A conflict on the menu request is reported as
                                            // servidor, leaving conflito for sales.
                                            return classe == "conflito" ? "servidor" : classe;
                                        }
                                        d.GuardarCardapio(resposta.Item2);
                                        // If the menu's authority version no longer matches, the
                                        // stored authority is reset to 0: stored 7 and menu 6
                                        // gives 0, which also moves later syncs to the cookie
                                        // route when one exists.
                                        if (autoridade > 0 && d.LerCardapio().versao_autoridade != autoridade) d.GuardarAutoridade(chave, 0);
                                        if (checarConciliacao)
                                            permissaoConciliacao = ConsultarConciliacao(new Uri(new Uri("https://app.prinoren.example/admin/"), "/api/admin/pdv/conciliar-offline"), cookie, null);
                                    }
                                    catch (System.Net.Http.HttpRequestException) { return "internet"; }
                                    catch (TaskCanceledException) { return "servidor"; }
                                }
                                rota = new Uri(basePainel, "/api/admin/pdv/sincronizar");
                                // Sends the pending sales through the chosen route and credential;
                                // the same access failures clear the menu as on download.
                                var classeSincronizacao = Sinc.Sincronizar(d, corpo => Sinc.EnviarHttp(rota, usarTerminal ? null : cookie, corpo, token), usarTerminal);
                                if (classeSincronizacao == "autorizacao" || classeSincronizacao == "sessao" || classeSincronizacao == "terminal")
                                    d.InvalidarCardapio();
                                return classeSincronizacao;
                            };
                            estadoOffline = await Task.Run(sincronizar);
                            if (checarConciliacao) conciliacaoAutorizada = permissaoConciliacao != null && Sinc.Classificar(permissaoConciliacao.Item1, permissaoConciliacao.Item2, false) == "confirmada";
                            ultimaConsultaTerminal = usarTerminal;
                            // Only a successful download schedules the next one five minutes
                            // later; failures leave it due on the next tick.
                            if (atualizar && (estadoOffline == "online" || estadoOffline == "sessao-conciliacao"))
                                proximaCopia = DateTime.UtcNow.AddMinutes(5);
                        }
                    }
                    // Shows the final state after the cycle, then appends the backup warning,
                    // which would otherwise be overwritten.
                    MostrarOffline(d, estadoOffline);
                    if (aviso.Length > 0)
                    {
                        offline.Text += aviso;
                        if (vendaOffline != null && !vendaOffline.IsDisposed)
                            vendaOffline.Atualizar(offline.Text, d.LerCardapio());
                    }
                }
            }
            catch (Exception err)
            {
                // Any failure, including a journal that will not open, is shown in the label and
                // the recovery window; corruption also triggers the one-time prompt.
                offline.Text = "Vendas offline (demo): " + err.Message;
                if (vendaOffline != null && !vendaOffline.IsDisposed)
                    vendaOffline.Atualizar(offline.Text, null);
                if (err is BancoOfflineCorrompido) AvisarCorrupcao();
            }
            finally { sincronizando = false; }
        }

        /// <summary>
        /// Restores and brings the settings window forward, also from the tray menu.
        /// </summary>
        private void Open()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Shows the message in the status label and as a warning box, so it stays visible after
        /// the box is closed.
        /// </summary>
        private void ShowError(string message)
        {
            this.status.Text = message;
            MessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Reloads printer names on a worker thread and keeps the current choice. With nothing
        /// selected it falls back to the selected shop's printer or the default config. loading is
        /// set around the rebuild so the selection change triggers nothing.
        /// </summary>
        private async Task RefreshPrinters()
        {
            try
            {
                var names = await Task.Run(() => PrinterSettings.InstalledPrinters.Cast<string>().ToArray());
                var selected = printers.SelectedItem as string;
                if (selected == null) selected = SelectedShop == null ? config.Printer : SelectedShop.impressora;
                var wasLoading = this.loading;
                this.loading = true;
                printers.Items.Clear();
                printers.Items.AddRange(names);
                printers.SelectedItem = selected;
                this.loading = wasLoading;
                // An empty list or a missing earlier printer is reported in the status text
                // instead of as an error box.
                if (names.Length == 0) this.status.Text = "Nenhuma impressora instalada no Windows.";
                else if (printers.SelectedIndex < 0) this.status.Text = "Escolha uma impressora. A escolha anterior não está disponível.";
            }
            catch (Exception err) { ShowError("Não foi possível listar impressoras. " + err.Message); }
        }

        /// <summary>
        /// Reads the ShopLink stored in the selected row's Tag, or null with no selection.
        /// </summary>
        private ShopLink SelectedShop
        {
            get { return shops.SelectedItems.Count == 0 ? null : (ShopLink)shops.SelectedItems[0].Tag; }
        }

        /// <summary>
        /// Rebuilds the rows from agent.Links and selects the row whose link is the same object as
        /// selected; null selects none, so the editor shows the default config.
        /// </summary>
        private void ReloadShops(ShopLink selected)
        {
            loading = true;
            shops.BeginUpdate();
            shops.Items.Clear();
            foreach (var link in agent.Links)
            {
                var item = new ListViewItem(new[] { link.Name, "", "", "" }) { Tag = link };
                item.ToolTipText = link.loja_id + " · " + link.endpoint;
                shops.Items.Add(item);
                if (link == selected) item.Selected = true;
            }
            shops.ShowItemToolTips = true;
            shops.EndUpdate();
            loading = false;
            ShowSettings();
            UpdateShops();
        }

        /// <summary>
        /// Refreshes each row's status, printer and last ticket from its link, updates the tray
        /// menu counts and shows the demo menu items only while the demo is linked.
        /// </summary>
        private void UpdateShops()
        {
            foreach (ListViewItem item in shops.Items)
            {
                var link = (ShopLink)item.Tag;
                item.SubItems[1].Text = link.Status;
                item.SubItems[2].Text = string.IsNullOrEmpty(link.impressora)
                    ? "Escolher impressora"
                    : link.impressora + " · " + link.papel + " mm";
                item.SubItems[3].Text = link.ultima ?? "Nenhuma";
            }
            var connected = agent.Links.Count(link => link.Status == "Conectado");
            agentMenu.Text = agent.Links.Count == 0
                ? "Sem vínculo"
                : connected + " de " + agent.Links.Count + " lojas conectadas";
            prepararOfflineMenu.Visible = vendaOfflineMenu.Visible = mesasOfflineMenu.Visible = suporteOfflineMenu.Visible = DemoVinculada;
            // Unlinking the demo hides the offline label and closes the recovery window.
            if (!DemoVinculada)
            {
                offline.Visible = false;
                if (vendaOffline != null) vendaOffline.Close();
            }
            tray.Text = "PRINOREN · " + agentMenu.Text;
        }

        /// <summary>
        /// With no shop selected the editor shows and edits the default config; unlinking is
        /// enabled only with a selection.
        /// </summary>
        private void ShowSettings()
        {
            var link = SelectedShop;
            var settings = link == null ? config : link.Settings;
            unlink.Enabled = link != null;
            printers.SelectedItem = settings.Printer;
            widths.SelectedItem = settings.Width;
            letras.SelectedIndex = settings.Letra == "grande" ? 2 : settings.Letra == "intermediaria" ? 1 : 0;
        }

        /// <summary>
        /// Builds a new Config from the editor; the printer name goes through Logic.Clean first,
        /// and an exception there reaches the caller.
        /// </summary>
        private Config ReadSettings()
        {
            var printer = printers.SelectedItem as string;
            Logic.Clean(printer);
            return new Config
            {
                Printer = printer,
                Width = (int)widths.SelectedItem,
                Letra = letras.SelectedIndex == 2 ? "grande" : letras.SelectedIndex == 1 ? "intermediaria" : "normal"
            };
        }

        /// <summary>
        /// Returns false while busy or loading and explains the wait only in the busy case.
        /// </summary>
        private bool Ready()
        {
            if (busy) status.Text = "Aguarde o fim da consulta ou do envio e tente novamente.";
            return !busy && !loading;
        }

        /// <summary>
        /// Saves to the config file when no shop is selected, otherwise to that shop through
        /// agent.Configure, then refreshes the rows.
        /// </summary>
        private void SaveSettings()
        {
            if (!Ready()) return;
            try
            {
                var settings = ReadSettings();
                var link = SelectedShop;
                if (link == null)
                {
                    settings.Save(configPath);
                    config = settings;
                }
                else
                {
                    agent.Configure(link, settings);
                    UpdateShops();
                }
                status.Text = link == null ? "Impressora padrão salva." : "Impressora salva para " + link.Name + ".";
            }
            catch (Exception err) { ShowError("Não foi possível guardar a escolha. " + err.Message); }
        }

        /// <summary>
        /// async void, so exceptions are caught here; busy is set before the question box, so timer
        /// ticks and other actions wait until it closes.
        /// </summary>
        private async void UnlinkSelected()
        {
            var link = SelectedShop;
            if (link == null || !Ready()) return;
            if (sincronizando && link.loja_id == "prinoren-demo")
            {
                status.Text = "Aguarde a sincronização da Demo e tente novamente.";
                return;
            }
            busy = true;
            try
            {
                // A non-null trabalho means a ticket may still be in progress, so the question
                // adds a warning to check before reprinting.
                var aviso = link.trabalho == null ? "" : "\nHá uma via pendente. Confira o papel, a fila do Windows e o painel antes de reimprimir.";
                if (MessageBox.Show(this, "Desvincular " + link.Name + " deste computador?" + aviso, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                await Task.Run(() => agent.Unlink(link));
                // Rebuilds the list and selects the first remaining link.
                ReloadShops(agent.Links.FirstOrDefault());
                status.Text = link.loja_id == "prinoren-demo" ? "Vínculo da Demo revogado." :  "Loja desvinculada deste computador. Para revogar o acesso, use o painel da loja.";
            }
            catch (Exception) { ShowError("Não foi possível concluir a desvinculação. Confira a conexão e tente novamente, ou revogue no painel."); }
            finally { busy = false; }
        }

        /// <summary>
        /// Sends a test ticket to the printer chosen on screen after a confirmation that defaults
        /// to No.
        /// </summary>
        private async Task PrintTest()
        {
            Config settings;
            if (!Ready()) return;
            try { settings = ReadSettings(); }
            catch (ArgumentException err) { ShowError(err.Message); return; }
            if (MessageBox.Show(this, "Enviar um teste físico para:\n" + settings.Printer + "?" + "\nUse somente impressora térmica ESC/POS.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Checked again after the question box, because a timer tick can set busy while the
            // box is open.
            if (busy) return;
            busy = true;
            print.Enabled = testMenu.Enabled = false;
            // Name and width are copied before the worker starts so the ticket uses the values
            // that were confirmed.
            var name = settings.Printer;
            var width = settings.Width;
            status.Text = "Enviando ao Windows. Aguarde; não repita o envio.";
            try
            {
                await Task.Run(() => RawPrinter.Send(name, Logic.Ticket(name, width, DateTime.Now)));
                status.Text = "Enviado à impressora. Confira o papel e o corte.";
            }
            catch (Exception err) { ShowError(RawPrinter.Error(err) + " Confira a fila antes de repetir: pode haver envio parcial."); }
            finally { busy = false; print.Enabled = testMenu.Enabled = true; }
        }
    }
}
