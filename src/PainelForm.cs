/*
 * Hosts the shop's admin panel in a WebView2 and swaps it for a locally generated contingency page
 * whenever a navigation fails at the network level or with a 5xx status. The Load handler creates
 * or reuses one shared environment, wires the navigation, resource, message and window handlers,
 * and then starts on the local page with the reason "conectando". The fields local, tentando and
 * motivo are shared by these handlers: Local sets them and shows the internal page, Reconectar
 * sends the view back to the panel, and NavigationCompleted decides which state follows. A pop-up
 * instance hands its CoreWebView2 back through the opener's deferral and skips the detection
 * script.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalteNix
{
    /// <summary>
    /// A janela do painel do lojista.
    /// </summary>
    internal sealed class PainelForm : JanelaPrinoren
    {
        /// <summary>
        /// Internal address of the contingency page, which WebResourceRequested answers without any
        /// network fetch; NavigationStarting lets it through only while local is set.
        /// </summary>
        private const string PaginaLocal = "https://prinoren-local.invalid/offline";

        /// <summary>
        /// Static, so every window, pop-ups included, shares the environment built from the first
        /// window's profile folder, and a later window's perfil has no effect once this is set.
        /// </summary>
        private static CoreWebView2Environment ambiente;

        private readonly WebView2 web;
        private bool local;              // a página no ar é a de contingência?
        /// <summary>
        /// True from the moment Reconectar navigates to the panel until NavigationCompleted settles
        /// the result; it blocks overlapping retries.
        /// </summary>
        private bool tentando;
        /// <summary>
        /// Makes executar receive Queda only once per outage; it is cleared again by any load that
        /// is not treated as a failure.
        /// </summary>
        private bool abriuContingencia;
        /// <summary>
        /// Calls Reconectar every 15 seconds while the main window shows the offline page; it is
        /// stopped by a load that is not a failure and disposed when the form closes.
        /// </summary>
        private readonly Timer tentar;
        /// <summary>
        /// Reason code rendered into the offline page; "inicio-sem-rede" is honoured only while it
        /// still holds this initial value.
        /// </summary>
        private string motivo = "conectando";

        /// <summary>
        /// Os cookies do painel no formato do cabeçalho Cookie, ou null se não houver nenhum.
        /// </summary>
        internal async Task<string> Cookies()
        {
            // Before the core is initialized there is no cookie manager, so the result is null.
            var jar = web.CoreWebView2 == null
                ? null
                : await web.CoreWebView2.CookieManager.GetCookiesAsync("https://app.prinoren.example/admin/");
            // Example: cookies a=1 and b=2 become "a=1; b=2"; an empty list gives null rather than
            // an empty string.
            return jar == null || jar.Count == 0
                ? null
                : string.Join("; ", jar.ConvertAll(c => c.Name + "=" + c.Value));
        }

        /// <summary>
        /// pedido and adiamento are non-null only for a pop-up, and every handler uses adiamento !=
        /// null to tell a pop-up from the main window.
        /// </summary>
        internal PainelForm(string perfil, Action<PainelLinks.Acao> executar, Func<string> contingencia,
                            CoreWebView2NewWindowRequestedEventArgs pedido, CoreWebView2Deferral adiamento)
        {
            Text = "PRINOREN";
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(360, 400);
            AutoScaleMode = AutoScaleMode.Dpi;
            web = new WebView2 { Dock = DockStyle.Fill };

            Controls.Add(web);

            tentar = new Timer { Interval = 15000 };
            FormClosed += (s, e) => tentar.Dispose();
            Load += async (origem, evento) =>
            {
                try
                {
                    // The first Load creates the environment and later windows reuse it.
                    if (ambiente == null)
                        ambiente = await CoreWebView2Environment.CreateAsync(null, perfil);
                    await web.EnsureCoreWebView2Async(ambiente);
                }
                catch (Exception error)
                {
                    // Pop-up: o pedido é dado por tratado e o adiamento liberado,
                    // senão a janela que o pediu fica esperando.
                    if (adiamento != null)
                    {
                        pedido.Handled = true;
                        adiamento.Complete();
                        Close();
                    }
                    else
                    {
                        Close();
                        // The main window closes and tells Painel whether the failure was a
                        // missing WebView2 runtime.
                        Painel.Falha(error is WebView2RuntimeNotFoundException);
                    }

                    return;
                }

                var core = web.CoreWebView2;
                core.Settings.IsBuiltInErrorPageEnabled = false; // falido ou offline vira a de contingência

                void Reconectar()
                {
                    // Does nothing unless the offline page is up and no attempt is pending, so
                    // timer ticks and the page's retry message never stack navigations.
                    if (!local || tentando) return;
                    if (adiamento != null) // pop-up: reabre o Painel principal e se fecha
                    {
                        Painel.Abrir(false, executar, contingencia);
                        Close();
                        return;
                    }

                    tentando = true;
                    core.Navigate("https://app.prinoren.example/admin/");
                }

                void Local(string codigo)
                {
                    // local must be true before Navigate so that NavigationStarting admits the
                    // internal address, and motivo must be set before WebResourceRequested renders
                    // the page.
                    local = true;
                    tentando = false;
                    motivo = codigo;
                    core.Navigate(PaginaLocal);
                }

                void EntrarOffline()
                {
                    // Pop-up: só a tela local, sem aviso de queda.
                    if (adiamento != null)
                    {
                        Local("internet");
                        return;
                    }

                    // A non-null code is shown as the reason with no alert; null shows "liberado"
                    // and raises Queda once per outage. The retry timer starts in both cases.
                    var codigo = contingencia();
                    Local(codigo ?? "liberado");
                    tentar.Start();

                    if (codigo == null && !abriuContingencia)
                    {
                        abriuContingencia = true;
                        executar(PainelLinks.Acao.Queda);
                    }
                }
                tentar.Tick += (s, e) => Reconectar();

                core.AddWebResourceRequestedFilter(PaginaLocal, CoreWebView2WebResourceContext.Document);
                core.WebResourceRequested += (sender, e) =>
                {
                    // A página de contingência é nossa: vem daqui e só quem entra
                    // aqui é o programa (a navegação para o endereço interno cai
                    // na checagem abaixo).
                    if (e.Request.Uri == PaginaLocal)
                        e.Response = ambiente.CreateWebResourceResponse(
                            TelaOffline.Html(motivo), 200, "OK",
                            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                };

                core.NavigationCompleted += (sender, e) =>
                {
                    // Cancelled navigations, such as one replaced by a newer Navigate call, are
                    // not counted as failures; a cancelled retry lets the next one start.
                    if (IsDisposed) return;
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) { tentando = false; return; }

                    // A própria página local carregou: nada a fazer enquanto não
                    // há uma tentativa em curso.
                    if (core.Source == PaginaLocal && !tentando) return;

                    // Rede, DNS ou o servidor de borda relatando falha. Páginas 4xx
                    // podem ser do aplicativo e não viram tela local: não há queda
                    // válida a avisar nem conexão a retomar.
                    if ((!e.IsSuccess && e.HttpStatusCode == 0) || e.HttpStatusCode >= 500)
                    {
                        EntrarOffline();
                        return;
                    }

                    // Any other outcome counts as connected, including a 404 from the panel after
                    // a retry. The earlier local flag decides whether Reconectou is due, and then
                    // all state is reset and retries stop.
                    var estavaLocal = local;
                    local = abriuContingencia = tentando = false;
                    tentar.Stop();

                    // Só a janela principal avisa da volta depois de uma queda.
                    if (adiamento == null && estavaLocal) executar(PainelLinks.Acao.Reconectou);
                };

                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.WebMessageReceived += (sender, e) =>
                {
                    string text;
                    // TryGetWebMessageAsString throws ArgumentException for non-string messages,
                    // which are dropped.
                    try { text = e.TryGetWebMessageAsString(); }
                    catch (ArgumentException) { return; } // mensagem que não é texto
                    // Da página local vêm só o pedido de nova tentativa e o aviso
                    // de início sem rede.
                    if (e.Source == PaginaLocal && local)
                    {
                        if (text == "prinoren:tentar") Reconectar();
                        // "inicio-sem-rede" takes effect only while motivo is still "conectando",
                        // before any outage has set a reason.
                        if (text == "prinoren:inicio-sem-rede" && motivo == "conectando") EntrarOffline();
                    }
                    else if (text == "prinoren:rede-caiu" && e.Source.StartsWith("https://", StringComparison.Ordinal)
                        && PainelLinks.Para(e.Source) == PainelLinks.Destino.Painel && e.Source != PaginaLocal && !local)
                        EntrarOffline();
                    else
                    {
                        // Everything else goes to PainelLinks.Mensagem, including a "rede-caiu"
                        // that comes from a non-panel source or arrives while already local;
                        // Nenhuma means nothing to do.
                        var acao = PainelLinks.Mensagem(e.Source, text);
                        if (acao != PainelLinks.Acao.Nenhuma) executar(acao);
                    }
                };

                core.NavigationStarting += (sender, e) =>
                {
                    // A página de contingência é local — não passa pela regra de
                    // rede -, mas SÓ quando o programa é quem a leva até lá: a
                    // própria página vive nesse mesmo endereço e não pode ser
                    // tomada por ele.
                    if (e.Uri == PaginaLocal && local) return;

                    // Panel destinations load normally. All others are cancelled, and only Externo
                    // ones are passed to the system browser; the rest are dropped.
                    var destino = PainelLinks.Para(e.Uri);
                    if (destino == PainelLinks.Destino.Painel) return;

                    e.Cancel = true;

                    // O que é de fora vai ao navegador.
                    if (destino == PainelLinks.Destino.Externo) Painel.AbrirFora(e.Uri);
                };

                // Quadros só dos endereços permitidos.
                core.FrameNavigationStarting += (sender, e) =>
                {
                    if (!PainelLinks.Quadro(e.Uri)) e.Cancel = true;
                };

                core.NewWindowRequested += (sender, e) =>
                {
                    var destino = PainelLinks.Para(e.Uri);
                    if (destino == PainelLinks.Destino.Painel)
                    {
                        // Pop-up (link do portal que abre nova janela): herda o mesmo
                        // ambiente e a mesma contingência desta janela.
                        var janela = new PainelForm(perfil, executar, contingencia, e, e.GetDeferral());
                        janela.Show();
                    }
                    else
                    {
                        // Marking the request handled without setting NewWindow stops WebView2
                        // from opening a window of its own.
                        e.Handled = true;
                        if (destino == PainelLinks.Destino.Externo) Painel.AbrirFora(e.Uri);
                    }
                };

                core.WindowCloseRequested += (s, args) => Close();

                // Pop-up: este WebView2 atende ao pedido da janela que o abriu.
                if (adiamento != null)
                {
                    // The pop-up returns here, so it gets neither the detection script nor the
                    // initial Local call, and it loads whatever the opener requested.
                    pedido.NewWindow = core;
                    pedido.Handled = true;
                    adiamento.Complete();
                    return;
                }

                // Runs in every top-level document. It reports "rede-caiu" on the browser offline
                // event and, under the admin path, sends a HEAD request to the admin root every 15
                // seconds, treating a 5xx, an 8-second timeout or a network error as a drop.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
                        if (window === top) {
                            const caiu = () => chrome.webview.postMessage('prinoren:rede-caiu');
                            addEventListener('offline', caiu);
                            if (location.origin === 'https://app.prinoren.example' && location.pathname.startsWith('/admin')) {
                                setInterval(async () => {
                                    try {
                                        const r = await fetch('/admin/', { method: 'HEAD', cache: 'no-store',
                                            redirect: 'manual', signal: AbortSignal.timeout(8000) });
                                        if (r.status >= 500) caiu();
                                    } catch { caiu(); }
                                }, 15000);
                            }
                        }");

                // The timer is not running yet, so leaving this page takes a "prinoren:tentar"
                // message, or an "inicio-sem-rede" message that starts the timer.
                if (!IsDisposed) Local("conectando");
            };
        }
    }

    /// <summary>
    /// A tela que substitui o painel na queda, montada dos recursos embutidos.
    /// </summary>
    internal static class TelaOffline
    {
        /// <summary>
        /// Reads an embedded resource, looked up by its manifest name, as text.
        /// </summary>
        private static string Recurso(string nome)
        {
            using (var texto = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(nome)))
                return texto.ReadToEnd();
        }

        /// <summary>
        /// Builds the page fresh for each request by filling the template's placeholders with the
        /// tokens stylesheet, the base64 logo and the reason code, which is inserted as-is.
        /// </summary>
        internal static System.IO.Stream Html(string motivo)
        {
            string logo;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("prinoren-logo-web.webp"))
            using (var memoria = new MemoryStream())
            {
                stream.CopyTo(memoria);
                // Base64 lets the image sit inside the HTML, so the page needs no second request
                // to the internal address.
                logo = Convert.ToBase64String(memoria.ToArray());
            }

            var html = Recurso("offline.html")
                .Replace("{{tokens}}", Recurso("prinoren-tokens.css"))
                .Replace("{{logo}}", logo)
                .Replace("{{motivo}}", motivo);
            // Encoded as UTF-8 to match the charset that the response header declares.
            return new MemoryStream(Encoding.UTF8.GetBytes(html));
        }
    }
}
