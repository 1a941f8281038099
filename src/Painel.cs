/*
 * Keeps the single main panel window and decides where its addresses and messages lead. Painel
 * opens, reuses and reports on the PainelForm that hosts the shop's panel, and PainelLinks sorts
 * every navigation, frame and web message by its address: the panel's own host, an outside site,
 * or something that is never loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RalteNix
{
    internal static class PainelLinks
    {
        internal enum Acao { Nenhuma, Impressora, Offline, Queda, Reconectou }
        /// <summary>
        /// Bloqueado is for what is neither the panel nor an outside web page (about:, data:,
        /// javascript:, file: or an address that does not parse); it is never opened.
        /// </summary>
        internal enum Destino { Painel, Externo, Bloqueado }
        private const string Host = "app.prinoren.example";

        /// <summary>
        /// Only https on the panel's host and default port is the panel; any other http or https
        /// address is outside.
        /// </summary>
        internal static Destino Para(string endereco)
        {
            Uri uri;
            if (!Uri.TryCreate(endereco, UriKind.Absolute, out uri)) return Destino.Bloqueado;
            if (uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host == Host) return Destino.Painel;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? Destino.Externo : Destino.Bloqueado;
        }

        /// <summary>
        /// Messages count only when they come from the panel itself.
        /// </summary>
        internal static Acao Mensagem(string origem, string texto)
        {
            if (Para(origem) != Destino.Painel) return Acao.Nenhuma;
            if (texto == "prinoren:impressora") return Acao.Impressora;
            return texto == "prinoren:offline" ? Acao.Offline : Acao.Nenhuma;
        }

        internal static bool Quadro(string endereco) { return endereco == "about:blank" || Para(endereco) == Destino.Painel; }
    }

    internal static class Painel
    {
        /// <summary>
        /// The main window; pop-ups are PainelForm's own and are not kept here.
        /// </summary>
        private static PainelForm principal;

        /// <summary>
        /// Brings an open main window forward, or opens a new one when the WebView2 runtime is
        /// present. inicio marks the automatic open at start, which fails silently.
        /// </summary>
        internal static bool Abrir(bool inicio, Action<PainelLinks.Acao> executar, Func<string> contingencia)
        {
            if (principal != null && !principal.IsDisposed)
            {
                if (principal.WindowState == FormWindowState.Minimized) principal.WindowState = FormWindowState.Normal;
                principal.Show();
                principal.Activate();
                return true;
            }
            if (!RuntimePresente())
            {
                if (!inicio) Falha(true);
                return false;
            }
            principal = new PainelForm(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteNix", "painel"),
                executar, contingencia, null, null);
            principal.Show();
            return true;
        }

        private static bool RuntimePresente()
        {
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(); return true; }
            catch (Exception) { return false; }
        }

        internal static Task<string> Cookies()
        {
            return principal == null || principal.IsDisposed ? Task.FromResult<string>(null) : principal.Cookies();
        }

        internal static void Falha(bool semRuntime)
        {
            MessageBox.Show(semRuntime
                ? "Para abrir o painel, instale o Microsoft Edge WebView2 Runtime e tente novamente."
                : "Não foi possível abrir a janela do painel. Tente novamente.",
                "PRINOREN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal static void AbrirFora(string endereco)
        {
            try { Process.Start(endereco); }
            catch (Exception err)
            {
                MessageBox.Show("Não foi possível abrir o navegador. " + err.Message, "PRINOREN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
