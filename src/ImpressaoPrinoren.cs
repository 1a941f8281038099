/*
 * Builds a raw ESC/POS test ticket, validates and persists the chosen printer and paper width,
 * manages the Windows autostart entry and sends bytes straight to the Windows spooler. Logic
 * supplies the column count, name sanitising and the ticket bytes. Config and Send both reuse
 * Columns and Clean as validators, since those throw on bad input. RawPrinter opens the printer,
 * refuses to send when the status shows offline or error, and then writes one RAW document. Forms
 * derive from JanelaPrinoren to share one icon.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Windows = System.Windows.Forms;
namespace RalteNix {
internal static class Logic {
 /// <summary>
 /// Width is also validated here, so any call with a width other than 58 or 80 throws before work
 /// starts: 58 mm gives 32 columns and 80 mm gives 48.
 /// </summary>
 internal static int Columns(int width) { if (width != 58 && width != 80) throw new ArgumentException("Escolha 58 ou 80 mm."); return width == 58 ? 32 : 48; }
 /// <summary>
 /// Rejects null, blank or names over 256 characters, and turns control characters into spaces, so
 /// a tab or newline in a name cannot break the ticket layout.
 /// </summary>
 internal static string Clean(string text) { if (string.IsNullOrWhiteSpace(text) || text.Length > 256) throw new ArgumentException("Escolha uma impressora válida."); return new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()); }
 /// <summary>
 /// Digits cycle by column index modulo 10, so a 32-column ruler reads 1234567890 three times and
 /// then 12, letting the user see where the line wraps.
 /// </summary>
 internal static string Ruler(int width) { return new string(Enumerable.Range(1, Columns(width)).Select(i => (char)('0' + i % 10)).ToArray()); }
 internal static byte[] Ticket(string printer, int width, DateTime now) {
  // The printer name is split into chunks of the column width, so a 40-character name on 58 mm
  // prints as a line of 32 and a line of 8. The four trailing newlines feed paper before the cut.
  int cols = Columns(width); string name = Clean(printer); StringBuilder text = new StringBuilder("PRINOREN - teste\n"); text.Append(now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n'); text.Append("Impressora:\n"); for (int i = 0; i < name.Length; i += cols) text.Append(name.Substring(i, Math.Min(cols, name.Length - i))).Append('\n'); text.Append("Largura: ").Append(width).Append(" mm\n").Append("Acentuação: ação, café, pão\n").Append(Ruler(width)).Append("\n\n\n\n");
  // The text is encoded with code page 850 and characters it cannot represent become "?". The
  // command prefix is written before the body and the cut bytes after it.
  using (MemoryStream output = new MemoryStream()) { byte[] reset = { 0x1B, 64, 0x1B, 0x4D, 0, 0x1D, 33, 0, 0x1B, 116, 2 }; output.Write(reset,0,reset.Length); byte[] body = Encoding.GetEncoding(850, new EncoderReplacementFallback("?"), new DecoderExceptionFallback()).GetBytes(text.ToString()); output.Write(body,0,body.Length); byte[] cut = { 0x1D, 0x56, 0 }; output.Write(cut,0,cut.Length); return output.ToArray(); }
 }
}
internal sealed class Config {
 /// <summary>
 /// Defaults used when no settings file exists: no printer, 80 mm, "normal".
 /// </summary>
 internal string Printer = "", Letra = "normal"; internal int Width = 80;
 /// <summary>
 /// The expected format is a marker line, the width, the printer name as Base64 of UTF-8, and an
 /// optional fourth line limited to three values. Columns and Clean are called only to throw
 /// ArgumentException on a bad width or name; their results are discarded.
 /// </summary>
 internal static Config Load(string path) { if (!File.Exists(path)) return new Config(); string[] lines = File.ReadAllLines(path, Encoding.UTF8); int width; if ((lines.Length != 3 && lines.Length != 4) || lines[0] != "RALTENIX-1" || (lines.Length == 4 && lines[3] != "grande" && lines[3] != "normal" && lines[3] != "intermediaria") || !int.TryParse(lines[1], out width)) throw new InvalidDataException("Configuração inválida. Escolha novamente a impressora e a largura."); Logic.Columns(width); string printer = Encoding.UTF8.GetString(Convert.FromBase64String(lines[2])); Logic.Clean(printer); return new Config { Printer = printer, Width = width, Letra = lines.Length == 4 ? lines[3] : "normal" }; }
 /// <summary>
 /// Validation runs first, so an invalid width or name is never written. The file is written to a
 /// ".tmp" sibling and then swapped in, which keeps the old file intact if writing fails. The
 /// finally removes any leftover temp file.
 /// </summary>
 internal void Save(string path) { Logic.Columns(Width); Logic.Clean(Printer); Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".tmp"; try { File.WriteAllLines(temp, new[] { "RALTENIX-1", Width.ToString(), Convert.ToBase64String(Encoding.UTF8.GetBytes(Printer)), Letra }, Encoding.UTF8); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
}
internal static class Startup {
 const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
 internal static string Command { get { return "\"" + Windows.Application.ExecutablePath + "\" --bandeja"; } }
 /// <summary>
 /// Compares the stored value to the current command, ignoring case, so the entry reads as disabled
 /// once the executable path changes.
 /// </summary>
 internal static bool Enabled() { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) return key != null && string.Equals(key.GetValue("RalteNix") as string, Command, StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Passing false to DeleteValue means disabling an absent entry does not throw.
 /// </summary>
 internal static void Set(bool enabled) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) { if (enabled) key.SetValue("RalteNix", Command, RegistryValueKind.String); else key.DeleteValue("RalteNix", false); } }
}
internal sealed class ImpressaoNaoEnviada : IOException { internal ImpressaoNaoEnviada(string motivo): base(motivo) { } }
internal static class RawPrinter {
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct DocInfo { public string Name, File, Type; }
 [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool ClosePrinter(IntPtr handle);
 [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] static extern uint StartDocPrinter(IntPtr handle, uint level, ref DocInfo info);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool StartPagePrinter(IntPtr handle);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool EndPagePrinter(IntPtr handle);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool EndDocPrinter(IntPtr handle);
 [DllImport("winspool.drv", SetLastError=true)] static extern bool AbortPrinter(IntPtr handle);
 [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, uint size, out uint needed);
 static void Check(bool ok, string step) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(), step); }
 /// <summary>
 /// The first call only asks for the needed buffer size, and fewer than 4 bytes is treated as no
 /// status. The status is read as the first 32-bit value of the level-6 info. A false return lets
 /// Send proceed without a status check.
 /// </summary>
 internal static bool TryStatus(IntPtr handle, out uint status) { status=0; uint n; GetPrinter(handle, 6, IntPtr.Zero, 0, out n); if (n < 4) return false; IntPtr buffer = Marshal.AllocHGlobal((int)n); try { if (!GetPrinter(handle, 6, buffer, n, out n)) return false; status = (uint)Marshal.ReadInt32(buffer); return true; } finally { Marshal.FreeHGlobal(buffer); } }
 internal static void Send(string name, byte[] bytes) { Send(name, bytes, false); }
 internal static void SendOffline(string name, byte[] bytes) { Send(name, bytes, true); }
 /// <summary>
 /// The first mask blocks sending with the offline message and the second with the paused-or-error
 /// message. started is cleared only after EndDocPrinter succeeds, so any failure in between aborts
 /// the spooled job in the finally block. In offline mode, a failure before the page began is
 /// rethrown as ImpressaoNaoEnviada, which tells callers nothing reached the printer. Later
 /// failures keep their original exception.
 /// </summary>
 static void Send(string name, byte[] bytes, bool offline) { IntPtr handle = IntPtr.Zero; bool started = false, pageStarted = false; try { if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(name)) throw new InvalidOperationException("Impressora inexistente. Atualize a lista e escolha novamente."); Check(OpenPrinter(name, out handle, IntPtr.Zero), "abrir"); uint status; if (TryStatus(handle,out status)) { if ((status & 0x00001080)!=0) throw new InvalidOperationException("Impressora offline ou indisponível. Confira a energia e a conexão."); if ((status & 0x0010005B)!=0) throw new InvalidOperationException("Impressora pausada ou com erro. Confira papel, tampa e a fila do Windows."); } DocInfo document = new DocInfo { Name = offline ? "PRINOREN - comanda offline" : "PRINOREN - teste", Type = "RAW" }; Check(StartDocPrinter(handle, 1, ref document) != 0, "iniciar documento"); started = true; Check(StartPagePrinter(handle), "iniciar página"); pageStarted = true; int written; Check(WritePrinter(handle, bytes, bytes.Length, out written), "enviar"); if (written != bytes.Length) throw new IOException("Envio incompleto. Confira a fila antes de tentar de novo."); Check(EndPagePrinter(handle), "terminar página"); Check(EndDocPrinter(handle), "terminar documento"); started=false; } catch (Exception ex) { if (offline && !pageStarted) throw new ImpressaoNaoEnviada(Error(ex)); throw; } finally { if (started) AbortPrinter(handle); if (handle != IntPtr.Zero) ClosePrinter(handle); } }
 /// <summary>
 /// Error codes 5 and 1801 get fixed messages. Other Win32 errors include the code and the step
 /// name passed to Check.
 /// </summary>
 internal static string Error(Exception ex) { Win32Exception w = ex as Win32Exception; if (w != null) { if (w.NativeErrorCode == 5) return "Sem acesso à impressora. Confira a permissão no Windows."; if (w.NativeErrorCode == 1801) return "Impressora inexistente. Atualize a lista."; return "O Windows não aceitou o envio (erro " + w.NativeErrorCode + ", etapa: " + w.Message + "). Confira a conexão, o spooler e a fila."; } return ex.Message; }
}
abstract class JanelaPrinoren : Windows.Form {
 internal static readonly Icon Marca=CarregarMarca();
 /// <summary>
 /// The embedded "prinoren.ico" is read once. The clone is returned so the static icon does not
 /// depend on the disposed icon or its stream.
 /// </summary>
 static Icon CarregarMarca() { using (Stream fonte=typeof(JanelaPrinoren).Assembly.GetManifestResourceStream("prinoren.ico")) using (Icon baixa=new Icon(fonte)) return (Icon)baixa.Clone(); }
 protected JanelaPrinoren() { Icon=Marca; }
}
}
