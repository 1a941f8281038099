/*
 * Runs a tray agent that pulls print jobs for one or more linked shops from an HTTPS panel, prints
 * them and reports back. Program admits one instance per Windows user and hands off to a form, a
 * test routine or a sale test. Agent keeps the list of ShopLink entries in a DPAPI-protected JSON
 * file and rewrites it before and after every server call or spooler call. Each job moves through
 * the phases recebido, autorizando, enviando, then enviado or conferir. This lets a restart tell a
 * job that surely was not printed from one that may have reached the printer. PrintServer does the
 * JSON POSTs, and Ticket turns job text and an optional QR matrix into printer bytes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.IO;

namespace RalteNix
{
#pragma warning disable CS0618
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Argument shapes are matched exactly: one flag, or a flag with two values. Any other
            // combination falls through to the checks below.
            if (args.Length == 1 && args[0] == "--autoteste") return SelfTest.Run();
            if (args.Length == 3 && args[0] == "--ensaio-gravar") return OfflineTest.EnsaioGravar(args[1], args[2]);
            bool vendaTeste = args.Length == 3 && args[0] == "--venda-teste";
            // Accepted launches are no arguments, "--bandeja" alone, or "--venda-teste" with two
            // values. Anything else exits with code 2 before the mutex is taken.
            if (!vendaTeste && (args.Length > 1 || (args.Length == 1 && args[0] != "--bandeja"))) return 2;
            bool primeiro;
            // The mutex name includes the user, and the Local prefix scopes it to the session, so
            // two users on one machine each get an instance. The mutex is released only in the
            // branch where this process created and owns it.
            using (Mutex instancia = new Mutex(true, "Local\\RalteNix-" + Diario.Usuario(), out primeiro))
            {
                if (!primeiro)
                {
                    MessageBox.Show("O PRINOREN já está aberto. Use o ícone na bandeja do Windows.", "PRINOREN");
                    return 0;
                }
                try
                {
                    if (vendaTeste) return Sinc.VendaTeste(args[1], args[2]);
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // A single argument here can only be "--bandeja", so the form receives true
                    // exactly for that launch.
                    Application.Run(new MainForm(args.Length == 1));
                    return 0;
                }
                finally { instancia.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Property names match the server's JSON keys, because JavaScriptSerializer binds them by
    /// name.
    /// </summary>
    internal sealed class PrintJob
    {
        public string id { get; set; }
        public string pedido_id { get; set; }
        public string posse { get; set; }
        public string conteudo { get; set; }
        public string[] qr { get; set; }
        public int tamanho { get; set; }
        public long prazo { get; set; }
    }

    /// <summary>
    /// This is the root of the saved file. A file from the single-shop format deserializes with
    /// vinculos null, which the Agent constructor uses to detect it.
    /// </summary>
    internal sealed class AgentState { public List<ShopLink> vinculos; }

    /// <summary>
    /// Public fields are persisted by JavaScriptSerializer. The internal members below are not
    /// persisted and start again from their defaults on each load. fase holds one of the job phase
    /// strings, or null when there is no job.
    /// </summary>
    internal sealed class ShopLink
    {
        public string endpoint;
        public string credencial;
        public string loja_id;
        public string fase;
        public string ultima;
        public PrintJob trabalho;
        public string loja_nome;

        internal string Name { get { return string.IsNullOrWhiteSpace(loja_nome) ? loja_id : loja_nome; } }
        public string impressora;
        public string letra;
        public int papel;
        internal Config Settings { get { return new Config { Printer = impressora, Width = papel, Letra = letra }; } }
        internal void SetSettings(Config settings) { impressora = settings.Printer; papel = settings.Width; letra = settings.Letra; }

        /// <summary>
        /// Polling interval in seconds for this shop. Tick raises it when the shop is idle or
        /// failing and resets it to 5 while a job is active.
        /// </summary>
        internal int Seconds = 5;
        internal string Status = "Aguardando consulta";
        /// <summary>
        /// A time on the clock passed to Agent. Until it passes, an idle poll keeps the interval at
        /// 5 seconds.
        /// </summary>
        internal long RecentUntil;
    }

    internal sealed class PrintServer : IPrintServer
    {
        public AgentReply Post(string endpoint, string route, string credential, object body)
        {
            // This sets the process-wide protocol for every ServicePointManager user, not just
            // this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects and cookies are off, so each response must come straight from the
            // validated origin. A response is capped at 1 MiB and waited on for 15 seconds at
            // most.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1048576 })
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, Agent.Endpoint(endpoint) + route))
            {
                if (!string.IsNullOrEmpty(credential)) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential);
                message.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = client.SendAsync(message).GetAwaiter().GetResult())
                {
                    // Status handling: 401 throws, 409 becomes a reply with ok false and no throw,
                    // and any other failure throws IOException. Tick's callers rely on this split:
                    // 409 means a lost claim, not a network error.
                    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Vínculo inválido ou revogado. Gere outro código no painel.");
                    if (response.StatusCode == HttpStatusCode.Conflict) return new AgentReply { ok = false };
                    if (!response.IsSuccessStatusCode) throw new System.IO.IOException("Servidor indisponível. Aguarde a próxima consulta.");
                    return new JavaScriptSerializer().Deserialize<AgentReply>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
    }

    internal sealed class AgentReply
    {
        public bool ok;
        public string credencial;
        public string loja_id;
        public PrintJob trabalho;
        public string loja_nome { get; set; }
    }

    /// <summary>
    /// Owns the list of links and the protected state file. Its methods run synchronously on the
    /// caller's thread, and every mutating method saves the whole list.
    /// </summary>
    internal sealed class Agent
    {
        private readonly string path;
        private readonly IPrintServer server;
        private readonly Action<string, byte[]> spool;
        private readonly Func<long> now;
        private readonly Func<byte[], bool, byte[]> crypt;
        private List<ShopLink> links;

        private static JavaScriptSerializer StateSerializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        internal List<ShopLink> Links
        {
            get { return links; }
            private set { links = value; }
        }
        /// <summary>
        /// The agent's wake-up interval is the shortest one among its links, or 5 seconds when
        /// there are none.
        /// </summary>
        internal int Seconds { get { return Links.Count == 0 ? 5 : Links.Min(link => link.Seconds); } }

        internal Agent(string file, IPrintServer transport, Action<string, byte[]> printer, Func<long> clock, Config defaults,
            Func<byte[], bool, byte[]> protection = null)
        {
            path = file; server = transport; spool = printer; now = clock;
            // Without an injected transform, the state is encrypted with DPAPI for the current
            // Windows user. A file copied to another user account then fails to decrypt in this
            // constructor.
            crypt = protection ?? ((bytes, protect) => protect
                ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            links = new List<ShopLink>();
            if (!File.Exists(path)) return;
            string plano = Encoding.UTF8.GetString(crypt(File.ReadAllBytes(path), false));
            var serializer = StateSerializer();
            var state = serializer.Deserialize<AgentState>(plano);
            if (state == null) throw new InvalidDataException("Fila protegida inválida.");
            bool alterado = state.vinculos == null;
            if (alterado)
            {
                // Compatibilidade com a fila anterior: um único vínculo antes das várias lojas.
                var antigo = serializer.Deserialize<ShopLink>(plano);
                // A legacy file without a credential yields no link. A legacy link has no printer
                // settings, so it takes the defaults.
                if (!string.IsNullOrEmpty(antigo.credencial)) { antigo.SetSettings(defaults); links.Add(antigo); }
            }
            else links = state.vinculos;
            foreach (var link in links)
            {
                // These two phases mean the process stopped between saving the phase and finishing
                // the next step. Whether the server started the job or the spooler received it is
                // unknown, so the job is only reported, never reprinted.
                if (link.trabalho == null || (link.fase != "enviando" && link.fase != "autorizando")) continue;
                // Um encerramento no meio da chamada de impressão pode já ter alcançado o spooler.
                link.fase = "conferir"; alterado = true;
            }
            if (alterado) Save();
        }

        internal static string Endpoint(string text)
        {
            Uri uri;
            // Accepts only an absolute https URL on port 443, not loopback, with no user info,
            // path, query or fragment.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.IsLoopback || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) ||
                uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new ArgumentException("Informe o endereço HTTPS do painel, sem caminho, usuário ou senha.");
            string origem = uri.GetLeftPart(UriPartial.Authority);
            if (!string.Equals(text, origem, StringComparison.OrdinalIgnoreCase) && !string.Equals(text, origem + "/", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Endereço deve conter somente HTTPS e domínio.");
            return origem;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string destino = path + ".tmp";
            try
            {
                // A copy of the list is serialized. The bytes are encrypted, then written to
                // path.tmp and flushed to disk before they replace the live file. A crash
                // therefore leaves either the old file or the new one, never a partial one.
                byte[] plano = Encoding.UTF8.GetBytes(StateSerializer().Serialize(new AgentState { vinculos = new List<ShopLink>(links) }));
                byte[] protegido = crypt(plano, true);
                using (FileStream f = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(protegido, 0, protegido.Length); f.Flush(true); }
                // File.Replace needs an existing target, so the first save uses Move instead.
                if (File.Exists(path)) File.Replace(destino, path, null);
                else File.Move(destino, path);
            }
            finally { if (File.Exists(destino)) File.Delete(destino); }
        }

        internal ShopLink Pair(string text, Config settings)
        {
            // The pairing code is JSON with version 1 and is limited to 4096 characters before
            // parsing.
            if (text == null || text.Length > 4096) throw new ArgumentException("Código inválido.");
            PairCode value;
            try { value = new JavaScriptSerializer().Deserialize<PairCode>(text); }
            catch { throw new ArgumentException("Copie o código completo do painel."); }
            if (value == null || value.v != 1) throw new ArgumentException("Código inválido.");
            return Pair(value.endpoint, value.loja, value.codigo, settings);
        }

        private ShopLink Pair(string endpoint, string shop, string code, Config settings)
        {
            endpoint = Endpoint(endpoint);
            // The shop id is limited to 100 letters, digits, hyphens or underscores. The code must
            // be exactly 32 hex characters. Because whitespace is rejected, the Trim calls below
            // leave the id unchanged.
            if (string.IsNullOrWhiteSpace(shop) || shop.Length > 100 || shop.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_') || code == null ||
                code.Length != 32 || code.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Informe a loja e o código de 5 minutos do painel.");
            // A link is the same link only when both shop id and endpoint match (endpoint
            // case-insensitive). The same shop id on another panel becomes a separate link.
            int replaced = links.FindIndex(candidate => candidate.loja_id == shop && string.Equals(candidate.endpoint, endpoint, StringComparison.OrdinalIgnoreCase));
            ShopLink antigo = replaced < 0 ? null : links[replaced];
            // Relinking a shop that has a pending job is refused, since the new link would drop
            // that job and its phase.
            if (antigo != null && antigo.trabalho != null) throw new InvalidOperationException("Confira a via pendente desta loja antes de renovar o vínculo.");
            AgentReply found = server.Post(endpoint, "/api/print/vincular", null, new { loja_id = shop.Trim(), codigo = code.ToLowerInvariant() });
            // The reply must confirm the same shop and carry a 72-character credential. Otherwise
            // nothing in the list changes.
            if (!found.ok || found.loja_id != shop.Trim() || string.IsNullOrEmpty(found.credencial) || found.credencial.Length != 72)
                throw new InvalidDataException("O vínculo não foi aceito.");
            var link = new ShopLink { endpoint = endpoint, loja_id = found.loja_id, credencial = found.credencial, loja_nome = found.loja_nome };
            // Relinking keeps the printer settings and last-print text of the replaced link.
            link.SetSettings(antigo == null ? settings : antigo.Settings);
            if (antigo == null) links.Add(link);
            else { link.ultima = antigo.ultima; links[replaced] = link; }
            try { Save(); }
            catch { if (antigo == null) links.Remove(link); else links[replaced] = antigo; throw; }
            return link;
        }

        internal void Unlink(ShopLink link)
        {
            // The link must be one of Links. Otherwise IndexOf returns -1 and RemoveAt throws.
            int indice = links.IndexOf(link);
            // Only the shop id "prinoren-demo" asks the server to revoke the link. For any other
            // shop the link is removed locally and the server is not called.
            if (link.loja_id == "prinoren-demo" && !server.Post(link.endpoint, "/api/print/desvincular", link.credencial, new { }).ok) throw new IOException("O servidor não confirmou a revogação.");
            links.RemoveAt(indice);
            try { Save(); }
            catch { links.Insert(indice, link); throw; }
        }

        internal void Configure(ShopLink link, Config settings)
        {
            // Both calls run before anything changes, so if either throws, the link keeps its old
            // settings.
            Logic.Clean(settings.Printer);
            Logic.Columns(settings.Width);
            Config anterior = link.Settings;
            link.SetSettings(settings);
            try { Save(); }
            catch { link.SetSettings(anterior); throw; }
        }

        /// <summary>
        /// "grande" maps to 2 and "intermediaria" to 3. Any other value, null included, maps to 1.
        /// </summary>
        internal static int Tamanho(string letra) { return letra == "grande" ? 2 : (letra == "intermediaria" ? 3 : 1); }
        internal static int Cols(int width, int tamanho)
        {
            int completa = Logic.Columns(width);
            // Size 2 halves the full width from Logic.Columns. Size 3 uses its own base: 42 for 58
            // mm paper and 64 otherwise, halved to 21 or 32 columns.
            return tamanho == 2 ? completa / 2 : (tamanho == 3 ? (width == 58 ? 42 : 64) / 2 : completa);
        }

        internal static byte[] Ticket(string content, int width, string[] qr = null, int tamanho = 1)
        {
            int cols = Cols(width, tamanho);
            if (content == null || content.Length > 200000) throw new InvalidDataException("Via inválida.");
            StringBuilder text = new StringBuilder();
            foreach (string raw in content.Replace("\r", "").Split('\n'))
            {
                // A line starting with the record-separator character and four digits is a
                // formatting macro. A line with that character, "B:" and 1 to 10 digits is a digit
                // payload.
                Match macro = Regex.Match(raw, "^\\x1e([0-2])([0-2])([01])([01]):");
                Match cha = Regex.Match(raw, "^\\x1eB:([0-9]{1,10})$");
                // The digits are written after a single char holding their count, then a newline
                // and a fixed control sequence. The rest of the line is not word-wrapped.
                if (cha.Success) { string s = cha.Groups[1].Value; text.Append("").Append((char)s.Length).Append(s).Append('\n').Append("\u001Ba\0"); continue; }
                if (macro.Success)
                {
                    // The first digit maps 2 to the char 17 and passes 0 or 1 as is. The next
                    // three digits are written as raw chars 0 to 2, 0 or 1, and 0 or 1. For
                    // example, "\x1e2101:TOTAL" writes the chars 17, 1, 0 and 1, then "TOTAL".
                    int areas = macro.Groups[1].Value[0] - '0';
                    text.Append("\u001BM\0\u001D!")
                        .Append((char)(areas == 2 ? 17 : areas))
                        .Append("\u001Ba").Append((char)(macro.Groups[2].Value[0] - '0'))
                        .Append("\u001BE").Append((char)(macro.Groups[3].Value[0] - '0'))
                        .Append("\u001DB").Append((char)(macro.Groups[4].Value[0] - '0'))
                        .Append(new string(raw.Substring(macro.Length).Select(c => char.IsControl(c) ? ' ' : c).ToArray())).Append('\n');
                    // After a macro line, a fixed sequence is written that returns the printer to
                    // the state chosen by tamanho. That is the same state the header sets, so
                    // later lines are unaffected.
                    text.Append("\u001DB\0\u001BE\0\u001Ba\0\u001BM").Append((char)(tamanho == 3 ? 1 : 0)).Append("\u001D!")
                        .Append((char)(tamanho == 2 || tamanho == 3 ? 17 : 0));
                    continue;
                }
                // Control characters are replaced with spaces, so job text cannot inject printer
                // commands.
                string line = new string(raw.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
                while (line.Length > cols)
                {
                    // Breaks at the last space at or before index cols, or hard-cuts at cols when
                    // no such space exists. With cols 10, "abc defghijk lm" becomes "abc",
                    // "defghijk", "lm".
                    int cut = line.LastIndexOf(' ', cols);
                    if (cut <= 0) cut = cols;
                    text.Append(line.Substring(0, cut)).Append('\n');
                    line = line.Substring(cut).TrimStart(' ');
                }
                text.Append(line).Append('\n');
            }
            // Code page 850 turns characters it cannot represent into '?' instead of throwing.
            // Three blank lines are added after the text.
            byte[] bytes = Encoding.GetEncoding(850, new EncoderReplacementFallback("?"), new DecoderExceptionFallback()).GetBytes(text.ToString() + "\n\n\n");
            if (qr != null)
            {
                int n = qr.Length;
                // The QR matrix must be square, with 21 to 57 rows of '0' and '1' characters.
                if (n < 21 || n > 57 || qr.Any(row => row == null || row.Length != n || row.Any(c => c != '0' && c != '1'))) throw new InvalidDataException("QR Code inválido.");
                // Module size targets about 200 dots over the matrix plus a 4-module margin on
                // each side, with at least 4 dots per module. For n=21: 228/29 gives 7, side 203,
                // 26 bytes per row. For n=57: 264/65 gives 4, side 260, 33 bytes per row.
                int modulo = Math.Max(4, (200 + n + 7) / (n + 8)), side = (n + 8) * modulo, rowBytes = (side + 7) / 8;
                byte[] pixels = new byte[rowBytes * side];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) if (qr[y][x] == '1')
                for (int yy = 0; yy < modulo; yy++) for (int xx = 0; xx < modulo; xx++)
                {
                    int px = (x + 4) * modulo + xx, py = (y + 4) * modulo + yy;
                    // The grid is offset by 4 modules for the margin. Pixels are packed most
                    // significant bit first within each byte.
                    pixels[py * rowBytes + px / 8] |= (byte)(128 >> px % 8);
                }
                // The raster header carries the row width in bytes and the height split into low
                // and high bytes. For example, side 260 is stored as 4 and 1.
                bytes = bytes.Concat(new byte[] { 29, 118, 48, 0, (byte)rowBytes, 0, (byte)(side % 256), (byte)(side / 256) })
                    .Concat(pixels).Concat(new byte[] { 10, 10, 10 }).ToArray();
            }
            return new byte[] { 27, 64, 27, 77, (byte)(tamanho == 3 ? 1 : 0), 29, 33, (byte)(tamanho == 2 || tamanho == 3 ? 17 : 0), 27, 116, 2, 27, 97, 0, 29, 76, 0, 0 }
                .Concat(bytes).Concat(new byte[] { 29, 86, 0 }).ToArray();
        }

        internal void Tick()
        {
            // The loop walks a snapshot, so the list can change without breaking the enumeration.
            // Links are handled one at a time, in order.
            foreach (var link in new List<ShopLink>(links)) Tick(link);
        }

        private void Tick(ShopLink link)
        {
            // Settings are read once, so a Configure during this tick does not change the job
            // already in progress.
            string printer = link.impressora; string letra = link.letra; int width = link.papel;
            try
            {
                if (string.IsNullOrEmpty(printer)) { link.Status = "Escolha uma impressora"; return; }
                Logic.Clean(printer);
                Logic.Columns(width);
                if (link.trabalho == null)
                {
                    // The poll sends the agent's layout: paper width, font size and the column
                    // count from Cols.
                    AgentReply reply = server.Post(link.endpoint, "/api/print/consultar", link.credencial,
                        new { qr_nfce = true, letra_dupla = letra == "grande", letra, colunas = Cols(width, Tamanho(letra)), comanda_estilos = width });
                    if (!reply.ok) throw new IOException("Consulta não aceita.");
                    link.Status = "Conectado";
                    // Idle polls stay at 5 seconds for a minute after a job. After that they step
                    // to 10 seconds.
                    if (reply.trabalho == null) { link.Seconds = now() < link.RecentUntil ? 5 : Math.Min(10, link.Seconds + 5); return; }
                    var job = reply.trabalho;
                    // A job is checked before it is stored, so a malformed job never enters the
                    // saved state.
                    if (string.IsNullOrEmpty(job.id) || string.IsNullOrEmpty(job.posse) || job.conteudo == null) throw new InvalidDataException("Via inválida recebida do servidor.");
                    link.trabalho = job;
                    // Primeiro guarda a via; depois recebe permissão. Esta ordem é o mecanismo de reinício seguro.
                    link.fase = "recebido"; Save();
                    link.RecentUntil = now() + 60000;
                }
                link.Seconds = 5;
                var work = link.trabalho;
                if (link.fase == "recebido")
                {
                    // The ticket is built before the server is asked to start the job. Bad content
                    // throws while the job is still "recebido", and the server is never told the
                    // job began.
                    byte[] data = Ticket(work.conteudo, width, work.qr, work.tamanho);
                    link.fase = "autorizando"; Save();
                    AgentReply start = server.Post(link.endpoint, "/api/print/iniciar", link.credencial, new { id = work.id, posse = work.posse });
                    // A refused start means the claim lapsed. The job is dropped without printing.
                    if (!start.ok) { link.trabalho = null; link.fase = null; Save(); link.Status = "Posse vencida. Nenhuma via enviada."; return; }
                    // Marca imediatamente antes da operação externa do spooler. Um cancelamento entre esta linha e `enviado`
                    // fica ambíguo; ao reabrir, o reenvio é bloqueado e pede conferência humana.
                    link.fase = "enviando"; Save();
                    // A spooler exception cannot prove nothing was printed, so it is recorded as
                    // "conferir", not as a failure to retry.
                    try { spool(printer, data); link.fase = "enviado"; }
                    catch { link.fase = "conferir"; } Save();
                }
                // Se o processo morreu no meio da chamada do spooler, não há prova de falha nem de envio.
                if (link.fase == "autorizando" || link.fase == "enviando") { link.fase = "conferir"; Save(); }
                // estado is the final phase: "enviado" or "conferir". If the server declines, the
                // job stays saved and this report is sent again on the next tick. The job is never
                // printed again.
                AgentReply result = server.Post(link.endpoint, "/api/print/resultado", link.credencial, new { id = work.id, posse = work.posse, estado = link.fase });
                if (!result.ok)
                {
                    link.Status = "Conferir via e painel. Posse encerrada; não será reimpressa automaticamente.";
                    return;
                }
                // The last-job text uses local time and a suffix for whether the ticket reached
                // the spooler or needs checking.
                link.ultima = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + (link.fase == "enviado" ? " · enviada ao spooler" : " · CONFERIR papel e fila do Windows");
                link.trabalho = null; link.fase = null; Save();
                link.Status = "Conectado";
            }
            catch (Exception) { link.Seconds = Math.Min(30, link.Seconds + 5); link.Status = "Erro de conexão ou impressão"; }
        }


        /// <summary>
        /// The fields mirror the pairing-code JSON: v is the format version, and endpoint, loja and
        /// codigo feed the private Pair.
        /// </summary>
        internal sealed class PairCode { public int v; public string endpoint; public string loja; public string codigo; }
    }
#pragma warning restore CS0618
}
