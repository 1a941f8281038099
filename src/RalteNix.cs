/*
 * Queues offline counter sales, sends them to the server and interprets the replies.
 * Sinc.Sincronizar walks the journal's operations in order and sends each through a
 * caller-supplied function; EnviarHttp is one such sender. It sorts each status and body with
 * Classificar, then either marks the operation or stops with a state key that Resumo looks up in
 * Textos. ConflitoOffline reads one stored conflict row and works out the sale total in cents, an
 * error code, a reason to show and whether the sale can be resent. VendaTeste records one cash
 * sale in the journal without sending it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalteNix
{
    sealed class ConflitoOffline
    {
        /// <summary>
        /// Chave is the lowercase hex SHA-256 of Corpo only for rows with a non-empty Variante;
        /// otherwise it is empty.
        /// </summary>
        internal readonly string Id, Corpo, Data, Motivo, Codigo, Variante, Chave;
        internal readonly Dictionary<string, object> Venda;
        internal int Total { get; private set; }
        /// <summary>
        /// A row whose total could not be worked out keeps Total at 0, so it can never be resent.
        /// </summary>
        internal bool PodeReenviar
        { get { return Variante == "" && Total > 0 && (Codigo == "preco-offline" || Codigo == "versao-offline" || Codigo == "caixa-offline"); } }
        /// <summary>
        /// The row needs at least five columns: id, body, date, error JSON and variant. A shorter
        /// array throws IndexOutOfRangeException.
        /// </summary>
        internal ConflitoOffline(string[] linha)
        {
            Id = linha[0]; Corpo = linha[1]; Data = linha[2];
            Variante = linha[4];
            Chave = Variante == "" ? "" : Hash(Corpo);
            Venda = Ler(Corpo);
            object declaradoV;
            int declarado;
            IList pagamentos;
            Dictionary<string, object> pagamento;
            decimal valorPagamento;
            // A whole-number total_local_centavos wins. A missing or non-integer one falls back to
            // a single positive payment. For example, valor 12.345 times 100 is 1234.5, which
            // rounds away from zero to 1235. The int.MaxValue / 100m cap keeps the cast from
            // overflowing. Several payments, or none, leave Total at 0.
            if (Venda.TryGetValue("total_local_centavos", out declaradoV)
                && int.TryParse(Convert.ToString(declaradoV, CultureInfo.InvariantCulture), out declarado))
                Total = declarado;
            else if (Venda.TryGetValue("pagamentos", out declaradoV)
                && (pagamentos = declaradoV as IList) != null
                && pagamentos.Count == 1
                && (pagamento = pagamentos[0] as Dictionary<string, object>) != null
                && pagamento.TryGetValue("valor", out declaradoV)
                && decimal.TryParse(
                    Convert.ToString(declaradoV, CultureInfo.InvariantCulture),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out valorPagamento)
                && valorPagamento > 0m
                && valorPagamento <= int.MaxValue / 100m)
                Total = (int)Math.Round(
                    valorPagamento * 100m, MidpointRounding.AwayFromZero);
            // A missing codigo gives "". A codigo or erro value that is not a string becomes null
            // through the as cast.
            Dictionary<string, object> erro = Ler(linha[3]);
            Codigo = erro.ContainsKey("codigo") ? erro["codigo"] as string : "";
            string Mensagem = erro.ContainsKey("erro") ? erro["erro"] as string : "";
            // These exact messages map to codes. The price message applies only when the server
            // sent no code, while the cash-register and version messages override any code.
            if (Mensagem == "O total ou pagamento local não bate com a venda no servidor. Confira a operação."
                && string.IsNullOrEmpty(Codigo))
                Codigo = "preco-offline";
            if (Mensagem == "Abra o caixa antes de receber em dinheiro.")
                Codigo = "caixa-offline";
            // \A and \z make the pattern match the whole message, so a message with extra text
            // before or after keeps its original code.
            if (Mensagem != null
                && Regex.IsMatch(
                    Mensagem,
                    @"\AVersão [0-9]+ é anterior à última sincronizada deste dispositivo \([0-9]+\)\.\z"))
                Codigo = "versao-offline";
            // Variant rows always get the recovery text. Known codes and messages show the
            // server's own message, and a null message keeps the generic text.
            Motivo = "O servidor recusou a operação. Confira os itens e o pagamento.";
            if (Variante != "") Motivo = "A recuperação encontrou versões diferentes desta venda.";
            else if (Codigo == "mesa-offline" || Codigo == "preco-offline" || Codigo == "versao-offline"
                     || Codigo == "caixa-offline" || Codigo == "itens-offline" || Codigo == "pagamento-offline"
                     || Mensagem == "Esta operação já foi recebida com outros dados."
                     || Mensagem == "Operação recusada por conflito de versão, pagamento ou conciliação; nada foi gravado."
                     || Mensagem == "Operação recusada por conflito de versão ou pagamento; nada foi gravado.")
                Motivo = Mensagem ?? Motivo;
        }
        /// <summary>
        /// Null text, text that deserializes to null, and parse failures all give an empty
        /// dictionary. Callers can then use ContainsKey without checking for null.
        /// </summary>
        internal static Dictionary<string, object> Ler(string texto)
        {
            try
            {
                return (texto == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(texto))
                    ?? new Dictionary<string, object>();
            }
            catch (ArgumentException) { return new Dictionary<string, object>(); }
            catch (InvalidOperationException) { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes and writes them as 64 lowercase hex characters with the dashes
        /// removed.
        /// </summary>
        static string Hash(string texto)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(texto))).Replace("-", "").ToLowerInvariant();
        }
    }

    static class Sinc
    {
        /// <summary>
        /// The keys are the states that Sincronizar returns. "confirmada" and "conflito" are absent
        /// because those outcomes never leave the loop, and Resumo throws KeyNotFoundException for
        /// an unlisted key.
        /// </summary>
        internal static readonly Dictionary<string, string> Textos = new Dictionary<string, string>
        {
            {"online", "Online"}, {"sincronizando", "Sincronizando"},
            {"internet", "Offline: sem internet"},
            {"servidor", "Offline: servidor PRINOREN indisponível"},
            {"d1", "Offline: erro no servidor ou no banco (D1)"},
            {"sessao", "Sessão expirada: entre de novo no painel"},
            {"autorizacao", "Sem autorização para sincronizar nesta loja"},
            {"terminal", "Terminal sem autorização: confira o vínculo da Demo"},
            {"sessao-conciliacao", "Entre no painel da Demo para concluir o reenvio conciliado"},
            {"sem-pendencias", "Nada a enviar"}
        };

        /// <summary>
        /// The order of checks matters. A terminal's 401/403 is caught first. A 200 counts as
        /// confirmed only if the body starts with "{" and contains "ok":true exactly, with no
        /// spaces, so a 200 HTML page becomes "sessao" ("servidor" for a terminal). A 5xx reply
        /// with a JSON body becomes "d1". Every other status, such as 400, 409 or 201, becomes
        /// "conflito".
        /// </summary>
        internal static string Classificar(int status, string texto, bool terminal = false)
        {
            if (terminal && (status == 401 || status == 403)) return "terminal";
            bool jsonServidor = texto != null && texto.TrimStart().StartsWith("{");
            if (status == 200) return jsonServidor && texto.Contains("\"ok\":true")
                ? "confirmada" : (terminal ? "servidor" : "sessao");
            if (status == 401 || (status >= 300 && status < 400)) return terminal ? "servidor" : "sessao";
            if (status == 403) return "autorizacao";
            if (status == 404 || status == 408 || status == 429) return "servidor";
            return status >= 500 ? (jsonServidor ? "d1" : "servidor") : "conflito";
        }

        /// <summary>
        /// The loop stops at the first outcome that is neither confirmada nor conflito, so later
        /// operations stay queued in their order.
        /// </summary>
        internal static string Sincronizar(Diario d, Func<string, Tuple<int, string>> enviar, bool terminal = false)
        {
            foreach (OpOffline op in d.AEnviar())
            {
                if (terminal && new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(op.corpo)
                        .ContainsKey("revisao_offline"))
                    return "sessao-conciliacao";
                string corpoAssinado = d.PrepararEnvio(op);
                // A null prepared body ends the run as "online", leaving this and any later
                // operations unmarked.
                if (corpoAssinado == null) return "online";
                Tuple<int, string> r;
                // Any exception from the sender, including a timeout, is reported as "internet".
                try { r = enviar(corpoAssinado); }
                catch (Exception) { return "internet"; }
                string cls = Classificar(r.Item1, r.Item2, terminal);
                // A 409 whose body has a "retida" key is skipped unmarked, and the loop moves on
                // to the next operation.
                if (r.Item1 == 409 && ConflitoOffline.Ler(r.Item2).ContainsKey("retida")) continue;
                if (cls == "confirmada" || cls == "conflito") d.Marcar(op.id, cls, r.Item2);
                else return cls;
            }
            return "online";
        }

        /// <summary>
        /// A null body gives a GET; otherwise the request is a JSON POST. The cookie takes
        /// precedence, so a bearer token is sent only when no cookie is given.
        /// </summary>
        internal static HttpRequestMessage PedidoHttp(Uri rota, string cookie, string corpo, string token = null)
        {
            HttpRequestMessage pedido = new HttpRequestMessage(
                corpo == null ? HttpMethod.Get : HttpMethod.Post, rota);
            if (cookie != null) pedido.Headers.TryAddWithoutValidation("Cookie", cookie);
            else if (token != null) pedido.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            // Origin is the route's scheme, host and non-default port, without the path.
            pedido.Headers.TryAddWithoutValidation("Origin", rota.GetLeftPart(UriPartial.Authority));
            if (corpo != null) pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
            return pedido;
        }

        internal static Tuple<int, string> EnviarHttp(Uri rota, string cookie, string corpo, string token = null)
        {
            // This sets the process-wide protocol to TLS 1.2 on every call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                // Redirects are not followed, so Classificar sees the 3xx status. Cookies are not
                // stored, so only the given header is sent.
                handler.AllowAutoRedirect = false;
                handler.UseCookies = false;
                using (HttpClient cliente = new HttpClient(handler))
                {
                    // A timeout or a reply over 1 MiB fails the send, and Sincronizar reports that
                    // as "internet".
                    cliente.Timeout = TimeSpan.FromSeconds(20);
                    cliente.MaxResponseContentBufferSize = 1024 * 1024;
                    // The call blocks, and GetResult rethrows the underlying exception rather than
                    // an AggregateException. Error statuses are returned as values, not thrown.
                    using (HttpRequestMessage pedido = PedidoHttp(rota, cookie, corpo, token))
                    using (HttpResponseMessage resp = cliente.SendAsync(pedido).GetAwaiter().GetResult())
                        return Tuple.Create((int)resp.StatusCode, resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }

        internal static string Resumo(Diario d, string estado)
        {
            // "pendente,enviada" goes to Contar as one comma-separated string. For example, the
            // result reads "Vendas offline (demo): Online · 2 pendente(s) · 1 conflito(s) · última
            // sincronização: " followed by the journal's value.
            int pend = d.Contar("pendente,enviada"), conf = d.Conflitos().Count;
            return "Vendas offline (demo): " + Textos[estado]
                + " · " + pend + " pendente(s) · " + conf + " conflito(s) · última sincronização: "
                + d.UltimaSincronizacao();
        }

        internal static int VendaTeste(string produto, string valor)
        {
            decimal v;
            // Parsing uses the invariant culture, so "." is the decimal point and "," is accepted
            // as a group separator. A value that fails to parse or is not positive returns 2.
            if (!decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out v) || v <= 0) return 2;
            // The sale is only recorded, with one unit of the product paid in cash, and the
            // journal is disposed afterwards.
            using (Diario d = new Diario(Diario.Caminho("prinoren-demo"), false, false))
                d.Registrar("venda_balcao", new Dictionary<string, object>
                {
                    {"itens", new[] {new Dictionary<string, object> {{"produto_id", produto}, {"quantidade", 1}}}},
                    {"pagamentos", new[] {new Dictionary<string, object> {{"forma", "dinheiro"}, {"valor", v}}}}
                });
            return 0;
        }
    }
}
