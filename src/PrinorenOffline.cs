/*
 * Encrypts and authenticates offline-sales packages under a 32-hex-digit recovery code, then
 * drives the offline store through backup, restore, corruption and import end to end.
 * PacoteOffline derives AES and HMAC keys from the code and a random salt, so only Decifrar with
 * the same code reads what Cifrar wrote. Run opens and disposes several Diario databases in turn
 * under one directory, because later steps such as Restaurar and ImportarPreservado act on the
 * same files. The first failed Assert throws and stops the run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace RalteNix {
  /// <summary>
  /// Derives from IOException, so IOException handlers also catch it. The test expects it on the
  /// first open of a damaged file and again on every later open.
  /// </summary>
  internal sealed class BancoOfflineCorrompido:IOException{internal BancoOfflineCorrompido():base("Banco offline danificado. Os arquivos originais foram preservados. Use Restaurar backup ou Começar um banco novo."){}}
internal static class PacoteOffline{
/// <summary>
/// 64 MiB (67,108,864 bytes), checked by Decifrar before any key derivation.
/// </summary>
internal const int MaxBytes=64*1024*1024;
static readonly byte[]Cabecalho=Encoding.ASCII.GetBytes("PRINOREN-DEMO-1");
/// <summary>
/// Returns 64 PBKDF2 bytes (300,000 iterations): bytes 0–31 are the AES key and 32–63 the HMAC key.
/// TryParseExact with N accepts exactly 32 hex digits, and ToString("N") re-emits them in
/// lowercase, so upper- and lowercase codes derive the same keys.
/// </summary>
static byte[]Chaves(string codigo,byte[]sal){
Guid g;
if(!Guid.TryParseExact(codigo.Trim(),"N",out g))throw new CryptographicException("Digite o código de recuperação de 32 caracteres.");
using(var kd=new Rfc2898DeriveBytes(g.ToString("N"),sal,300000))return kd.GetBytes(64);
}
/// <summary>
/// Output is marker (15) + salt (16) + IV (16) + AES ciphertext + a 32-byte HMAC-SHA256 over
/// everything before it. A fresh salt and IV on each call make repeated packages of the same JSON
/// differ.
/// </summary>
internal static byte[]Cifrar(string json,string codigo){
using(var rng=RandomNumberGenerator.Create())using(var a=Aes.Create()){
var sal=new byte[16];rng.GetBytes(sal);var chaves=Chaves(codigo,sal);
a.Key=chaves.Take(32).ToArray();a.GenerateIV();
var texto=Encoding.UTF8.GetBytes(json);
using(var cifrador=a.CreateEncryptor())using(var mac=new HMACSHA256(chaves.Skip(32).ToArray())){
var cabecalho=Cabecalho.Concat(sal).Concat(a.IV);
var corpo=cifrador.TransformFinalBlock(texto,0,texto.Length);
var proteger=cabecalho.Concat(corpo).ToArray();
return proteger.Concat(mac.ComputeHash(proteger)).ToArray();
}
}
}
/// <summary>
/// The MAC is checked before decryption, so a wrong code or an altered byte raises
/// CryptographicException and no plaintext is produced.
/// </summary>
internal static string Decifrar(byte[]pacote,string codigo){
var tamanhoCabecalho=Cabecalho.Length;
// The minimum is marker + 80: 16 salt + 16 IV + one 16-byte block + 32 MAC, which is 95 bytes with
// this marker.
if(pacote.Length<tamanhoCabecalho+80||pacote.Length>MaxBytes||!pacote.Take(tamanhoCabecalho).SequenceEqual(Cabecalho))
throw new InvalidDataException("Arquivo de recuperação inválido.");
var chaves=Chaves(codigo,pacote.Skip(tamanhoCabecalho).Take(16).ToArray());
int corpoFim=pacote.Length-32;
using(var mac=new HMACSHA256(chaves.Skip(32).ToArray()))using(var a=Aes.Create()){
var esperado=mac.ComputeHash(pacote,0,corpoFim);
// Every byte is compared and no early return happens, so the timing does not reveal where the MACs
// differ.
int diferenca=0;for(int i=0;i<esperado.Length;i++)diferenca|=esperado[i]^pacote[corpoFim+i];
if(diferenca!=0)throw new CryptographicException("Código incorreto ou pacote alterado.");
a.Key=chaves.Take(32).ToArray();a.IV=pacote.Skip(tamanhoCabecalho+16).Take(16).ToArray();
using(var decifrador=a.CreateDecryptor())
return Encoding.UTF8.GetString(decifrador.TransformFinalBlock(pacote,tamanhoCabecalho+32,corpoFim-tamanhoCabecalho-32));
}
}
}
internal static class RecuperacaoOfflineTeste {
static void Assert(bool ok,string nome){ if(!ok) throw new Exception("Assert recuperação offline: "+nome); }
internal static void Run(string dir,bool dpapi){
  // With dpapi false, protection reverses the byte order, which is its own inverse. With dpapi
  // true, the Backup and Restaurar calls below receive null instead of these delegates.
  var protectBytes=dpapi?(Func<byte[],byte[]>)(b=>System.Security.Cryptography.ProtectedData.Protect(b,null,System.Security.Cryptography.DataProtectionScope.CurrentUser)):b=>b.Reverse().ToArray();
  var unprotectBytes=dpapi?(Func<byte[],byte[]>)(b=>System.Security.Cryptography.ProtectedData.Unprotect(b,null,System.Security.Cryptography.DataProtectionScope.CurrentUser)):b=>b.Reverse().ToArray();
  var loja=Path.Combine(dir,"recuperacao","prinoren-demo.db");
  var outro=Path.Combine(dir,"outro-terminal","prinoren-demo.db");
  var extra=Path.Combine(dir,"midia-extra"); Directory.CreateDirectory(extra);
  var codigo=Guid.NewGuid().ToString("N");
  Diario d1=new Diario(loja,false,false); string id,dispositivo,corpoObservado,posterior; byte[]pacote;
  try{
    var p=new ProdutoOffline{id="p-ficticio",nome="Fictício",preco_centavos=1200};
    d1.GuardarCardapio("{\"ok\":true,\"loja_id\":\"prinoren-demo\",\"versao\":\"teste\",\"valido_ate\":\""+DateTimeOffset.UtcNow.AddDays(1).ToString("o")+"\",\"produtos\":[{\"id\":\"p-ficticio\",\"nome\":\"Fictício\",\"preco_centavos\":1200}],\"formas\":[{\"forma\":\"dinheiro\",\"nome\":\"Dinheiro\"}]}");
    var itens=new Dictionary<ProdutoOffline,int>{{p,1}};
    id=d1.RegistrarVenda(itens,"dinheiro",false,0,null,0,null,0,null);
    // Inserts an observation right after the body's opening brace, so later checks can tell this
    // exact body apart.
    corpoObservado=d1.AEnviar().Single().corpo.Insert(1,"\"observacoes\":\"Venda de teste offline (#1042)\",");
    d1.Q("UPDATE operacoes SET corpo=? WHERE id_operacao=?",corpoObservado,id);
    dispositivo=d1.Dispositivo;
    // Backdating by 25 hours makes this the sale that PendenciasAntigas counts.
    d1.Q("UPDATE operacoes SET criado_em=? WHERE id_operacao=?",DateTime.UtcNow.AddHours(-25).ToString("o"),id);
    var emConflito=d1.RegistrarVenda(itens,"dinheiro",false,0,null,0,null,0,null);
    d1.Marcar(emConflito,"conflito","{\"erro\":\"fictício\"}");
    d1.Marcar(d1.RegistrarVenda(itens,"dinheiro",false,0,null,0,null,0,null),"confirmada",null);
    // The conflicted sale and the old pending sale are awaiting (2). Only the backdated one is old
    // (1). The confirmed sale counts in neither.
    Assert(d1.Aguardando()==2&&d1.PendenciasAntigas()==1,"alertas distinguem antigas e confirmadas");
    pacote=d1.Exportar(codigo);
    Assert(Diario.PastaExtra(loja)=="","segunda pasta desativada inicialmente");
    Diario.DefinirPastaExtra(loja,extra);
    // Nine manual backups with the extra folder set, so the rotation check below has surplus
    // copies.
    for(int i=0;i<9;i++)Assert(d1.Backup(loja,true,false,dpapi?null:protectBytes),"backup manual");
    // The daily routine declines because a backup already exists for today.
    Assert(!d1.Backup(loja,false,false,dpapi?null:protectBytes),"rotina diária não repete no mesmo dia");
    for(int i=0;i<7;i++)d1.RegistrarVenda(itens,"dinheiro",false,0,null,0,null,0,null);
    // With 3 + 7 = 10 sales registered, the call with its third argument true must produce a
    // backup.
    Assert(d1.Backup(loja,false,true,dpapi?null:protectBytes),"backup automático na décima venda");
  }finally{if(d1!=null)d1.Dispose();}
  var backup=Diario.PastaBackup(loja);
  // After ten backups, the main folder and the extra copy folder must each hold exactly seven
  // protected files.
  Assert(Directory.GetFiles(backup,"*.dpapi").Length==7&&Directory.GetFiles(Diario.PastaDasCopiasExtras(extra),"*.dpapi").Length==7,"rotação em ambos os destinos");
  var copia=Directory.GetFiles(backup,"*.dpapi").OrderByDescending(p=>p).First();
  var bytesCopia=File.ReadAllBytes(copia);
  // The raw file must not begin with the SQLite header, but unprotected it must, so the protector
  // wraps a real snapshot.
  Assert(!Encoding.ASCII.GetString(bytesCopia.Take(16).ToArray()).StartsWith("SQLite format",StringComparison.Ordinal)&&
    Encoding.ASCII.GetString(unprotectBytes(bytesCopia),0,15)=="SQLite format 3","protetor envolve o snapshot real");

  // Undecodable content placed among the backups, which Restaurar must not choose.
  var falha=Path.Combine(backup,"prinoren-demo.db-99999999-invalida.dpapi");
  var corrompido=Encoding.UTF8.GetBytes("banco fictício corrompido");
  File.WriteAllBytes(falha,protectBytes(corrompido));
  // The edited body is written after the backup, so the restore meets two bodies for one
  // operation.
  var publicada=corpoObservado.Replace("#1042","#1042 revisado");
  Diario d2=null;
  try{
    d2=new Diario(loja,false,false);
    Assert(d2.VerificacaoAbertura=="quick_check","reabertura frequente usa quick_check");
    posterior=d2.RegistrarVenda(new Dictionary<ProdutoOffline,int>{{d2.LerCardapio().produtos[0],1}},"dinheiro",false,0,null,0,null,0,null);
    d2.Q("UPDATE operacoes SET corpo=? WHERE id_operacao=?",publicada,id);
    // Pending id, seven later sales and posterior (9) plus one conflict give 10.
    Assert(d2.Aguardando()==10,"contagem antes de restaurar inclui a venda posterior");
  }finally{if(d2!=null)d2.Dispose();}
  Assert(Diario.ContarParaRestaurar(loja)==10,"prévia conta vendas e conflitos");
  // Restaurar's result is compared with a file name, so it must not be the invalid copy.
  Assert(Diario.Restaurar(loja,dpapi?null:unprotectBytes)!=Path.GetFileName(falha),"cópia inválida ignorada");
  Diario d3=null;
  try{
    d3=new Diario(loja,false,false);
    // posterior exists only after the backup. The restore keeps it once and does not duplicate
    // sales present in both.
    Assert(d3.Aguardando()==10&&d3.Q("SELECT id_operacao FROM operacoes WHERE id_operacao=?",posterior).Count==1,"restauração mantém a venda posterior e não duplica as já copiadas");
    // The diverging id becomes a second conflict. It keeps the backup body in operacoes, stores
    // the edited body in conflitos_recuperacao, and is excluded from AEnviar.
    Assert(d3.Contar("conflito")==2&&d3.Q("SELECT corpo FROM operacoes WHERE id_operacao=?",id)[0][0]==corpoObservado&&
      d3.Q("SELECT corpo FROM conflitos_recuperacao WHERE id_operacao=?",id)[0][0]==publicada&&
      !d3.AEnviar().Any(op=>op.id==id),"divergência mantém os dois corpos e impede envio automático");
  }finally{if(d3!=null)d3.Dispose();}
  Assert(Diario.AvisoRecuperacao(loja)=="","banco anterior legível importado fica revisado");
  Diario.Restaurar(loja,dpapi?null:unprotectBytes);
  Diario d4=null;
  try{d4=new Diario(loja,false,false);Assert(d4.Aguardando()==10&&d4.Q("SELECT * FROM conflitos_recuperacao").Count==1,"repetir restauração mantém a fila e a divergência sem duplicar");}finally{if(d4!=null)d4.Dispose();}

  var semBackup=Path.Combine(dir,"sem-backup","prinoren-demo.db");
  // Plain text under the database name makes opening fail.
  Directory.CreateDirectory(Path.GetDirectoryName(semBackup)); File.WriteAllBytes(semBackup,corrompido);
  bool bloqueou=false;
  try{ Diario d5=null; try{ d5=new Diario(semBackup,false,false);} finally{ if(d5!=null)d5.Dispose();}}catch(BancoOfflineCorrompido){bloqueou=true;}
  // Opening must move the damaged file into exactly one sibling folder named with a preservado-
  // suffix.
  var preservadoPasta=Directory.GetDirectories(Path.GetDirectoryName(semBackup),"prinoren-demo.db.preservado-*").Single();
  var preservadoArquivo=Path.Combine(preservadoPasta,Path.GetFileName(semBackup));
  Assert(bloqueou&&!File.Exists(semBackup)&&File.ReadAllBytes(preservadoArquivo).SequenceEqual(corrompido),"corrupção preservada byte a byte");
  bloqueou=false;
  try{ Diario d6=null; try{ d6=new Diario(semBackup,false,false);} finally{ if(d6!=null)d6.Dispose();}}catch(BancoOfflineCorrompido){bloqueou=true;}
  Assert(bloqueou&&!File.Exists(semBackup),"a reabertura não cria banco vazio após corrupção");
  bloqueou=false;
  // No backups exist for this path, so IOException is expected and no file may appear.
  try{ Diario.Restaurar(semBackup,dpapi?null:unprotectBytes);}catch(IOException){bloqueou=true;}
  Assert(bloqueou&&!File.Exists(semBackup),"nenhum backup disponível");
  Diario.ComecarBancoNovo(semBackup);
  Diario d7=null;
  // The fresh database records the preserved folder under a preservado: key with the value
  // pendente.
  try{d7=new Diario(semBackup,false,false);Assert(d7.Aguardando()==0&&d7.Q("SELECT valor FROM local WHERE chave=?","preservado:"+preservadoPasta)[0][0]=="pendente","banco novo abre e registra o caminho preservado");}finally{if(d7!=null)d7.Dispose();}
  Assert(Diario.AvisoRecuperacao(semBackup).Contains(preservadoPasta),"aviso permanente indica a pasta");
  // Importing the unreadable copy must throw with the folder in its message and keep the warning.
  bloqueou=false; try{ Diario.ImportarPreservado(semBackup,preservadoPasta);}catch(IOException e){bloqueou=e.Message.Contains(preservadoPasta);}
  Assert(bloqueou&&Diario.AvisoRecuperacao(semBackup).Contains(preservadoPasta),"falha de leitura informa a pasta e mantém o aviso");
  // Clears the warning while leaving the preserved bytes unchanged.
  Diario.RevisarPreservado(semBackup,preservadoPasta);
  Assert(Diario.AvisoRecuperacao(semBackup)==""&&File.ReadAllBytes(preservadoArquivo).SequenceEqual(corrompido),"descarte consciente só encerra o aviso");
  // Creates a readable preserved folder beside the database and fills it with the package's two
  // operations.
  var extraPasta=semBackup+".preservado-teste"; Directory.CreateDirectory(extraPasta);
  var preservadoValido=Path.Combine(extraPasta,Path.GetFileName(semBackup));
  Diario offline=null;
  try{
    offline=new Diario(preservadoValido,false,false);
    Assert(offline.Importar(pacote,codigo)==2,"prepara banco preservado legível");
  }finally{if(offline!=null)offline.Dispose();}
  var bytesPreservado=File.ReadAllBytes(preservadoValido);
  // The warning lists the new folder. The first import adds 2 and the second adds 0, after which
  // the warning clears. The folder keeps one file with identical bytes, so it was read, not
  // written.
  Assert(Diario.AvisoRecuperacao(semBackup).Contains(extraPasta)&&
    Diario.ImportarPreservado(semBackup,extraPasta)==2 &&
    Diario.ImportarPreservado(semBackup,extraPasta)==0 &&
    Diario.AvisoRecuperacao(semBackup)==""&&Directory.GetFiles(extraPasta).Length==1&&
    File.ReadAllBytes(preservadoValido).SequenceEqual(bytesPreservado),
    "importa preservado em leitura e encerra aviso após gravar");

  Diario d=null;
  try{
    d=new Diario(outro,false,false);
    d.Registrar("venda_balcao",new Dictionary<string,object>());
    bool senha=false; try{ d.Importar(pacote,Guid.NewGuid().ToString("N")); } catch(CryptographicException){ senha=true; }
    Assert(senha&&d.Aguardando()==1,"código incorreto deixa banco intacto");
    // Flipping the last byte changes the MAC, so Decifrar rejects the package.
    var alterado=(byte[])pacote.Clone(); alterado[alterado.Length-1] ^= 1;
    bool fraude=false; try{ d.Importar(alterado,codigo); } catch(CryptographicException){ fraude=true; }
    Assert(fraude&&d.Aguardando()==1,"pacote adulterado deixa banco intacto");
    // The first import adds two operations (3 awaiting). The repeat finds them already present and
    // adds 0.
    Assert(d.Importar(pacote,codigo)==2 && d.Importar(pacote,codigo)==0,"importação repetida é idempotente");
    // Re-encrypted with the same code, the package passes the MAC check, so only the 501-character
    // observation can cause the rejection.
    string jsonComLimite=PacoteOffline.Decifrar(pacote,codigo).Replace("Venda de teste offline (#1042)",new string('x',501));
    bool tamanhoInvalido=false; try{ d.Importar(PacoteOffline.Cifrar(jsonComLimite,codigo),codigo); }catch(InvalidDataException){ tamanhoInvalido=true; }
    Assert(tamanhoInvalido&&d.Aguardando()==3,"observações acima do limite são recusadas");
    var importada=d.AEnviar().Single(o=>o.id==id);
    // The imported sale keeps version 1 and the observed body, and only the imported conflicted
    // sale counts as a conflict.
    Assert(importada.versao==1&&importada.corpo==corpoObservado&&d.Aguardando()==3&&d.Contar("conflito")==1,"outra máquina preserva versão e corpo mesmo com versão 1 local");
  }finally{if(d!=null)d.Dispose();}
  Console.WriteLine("Recuperação offline ("+(dpapi?"DPAPI real":"protetor simulado")+"): restauração com pendências, conflitos, banco novo, aviso, observações e quick_check aprovados.");
}
}
}
