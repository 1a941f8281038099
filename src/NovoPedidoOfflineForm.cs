/*
 * Hosts the offline point-of-sale pages in a WebView2 window and answers their requests from the
 * local journal. Pages are served only from embedded resources under one fixed origin. Each page
 * message carries a request number. The handler opens a Diario, checks the authority callback and
 * then loads the menu, saves a counter sale, or runs an emulated table API through AtenderMesa.
 * After any write it refreshes the status, backs up the journal and calls the save callback, and
 * it always replies with the same request number, the result, a status line and any error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalteNix {
/// <summary>
/// The rascunho flag is true while the page reports unsaved edits; it drives the close prompt and
/// whether the caller may return to the panel.
/// </summary>
sealed class NovoPedidoOfflineForm:JanelaPrinoren{
 const string Origem="https://prinoren-local.invalid";
 bool rascunho;
 internal bool PodeVoltarAoPainel{get{return !rascunho;}}
 /// <summary>
 /// Maps a URL to an embedded page name, or returns null when the scheme, host or port differ from
 /// Origem or the path is unknown. For example, Origem+"/admin/mesa?x=1" gives
 /// "comanda-offline.html", because AbsolutePath drops the query.
 /// </summary>
 static string RecursoLocal(string endereco){Uri u;if(!Uri.TryCreate(endereco,UriKind.Absolute,out u)||u.GetLeftPart(UriPartial.Authority)!=Origem)return null;switch(u.AbsolutePath){case "/novo-pedido":case "/admin/novo-pedido":return "novo-pedido-offline.html";case "/admin/mesas":return "mesas-offline.html";case "/admin/mesa":return "comanda-offline.html";}return null;}
 public sealed class ItemLocal{public string id{get;set;}public int preco_centavos{get;set;}public int quantidade{get;set;}}
 public sealed class VendaLocal{public ItemLocal[]itens{get;set;}public string forma{get;set;}public bool retirada{get;set;}public string rota{get;set;}public string metodo{get;set;}public string id{get;set;}public string mesa{get;set;}public long versao_mesa{get;set;}public string motivo{get;set;}}
 /// <summary>
 /// Shape of every JSON message from the page; requisicao is echoed back so the page can match
 /// replies to requests.
 /// </summary>
 public sealed class MensagemLocal{public string acao{get;set;}public int requisicao{get;set;}public bool sujo{get;set;}public VendaLocal dados{get;set;}}
 /// <summary>
 /// The autoridade callback must return a positive value for any journal access, and salva runs
 /// after each successful write; abrirMesas picks the tables page as the start page.
 /// </summary>
 internal NovoPedidoOfflineForm(Func<Diario,long>autoridade,Action salva,bool abrirMesas=false){
  Text="PRINOREN | Pedidos e mesas offline (Demo)";ClientSize=new Size(1100,710);StartPosition=FormStartPosition.CenterScreen;
  var web=new WebView2{Dock=DockStyle.Fill};Controls.Add(web);
  // Only a user close with unsaved edits asks for confirmation, and No is the default button;
  // closes from other sources are never blocked.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(rascunho&&e.CloseReason==CloseReason.UserClosing)e.Cancel=MessageBox.Show("Fechar sem salvar o pedido?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes;};
  // The browser profile lives under LocalApplicationData. If setup fails, the form closes and
  // Painel.Falha is told whether the runtime was missing.
  Load+=async delegate{CoreWebView2Environment ambiente;try{ambiente=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RalteNix","pedido-offline"),null);await web.EnsureCoreWebView2Async(ambiente);}catch(Exception x){if(!IsDisposed){Close();Painel.Falha(x is WebView2RuntimeNotFoundException);}return;}
  // Any top-level navigation that RecursoLocal cannot map is cancelled, so the view stays on the
  // embedded pages.
  if(IsDisposed)return;var core=web.CoreWebView2;var json=new JavaScriptSerializer();core.Settings.AreDevToolsEnabled=false;core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreBrowserAcceleratorKeysEnabled=false;core.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){e.Cancel=RecursoLocal(e.Uri)==null;};
  // A freshly loaded page starts with no unsaved edits.
  core.NavigationCompleted+=delegate(object sender,CoreWebView2NavigationCompletedEventArgs e){if(e.IsSuccess)rascunho=false;};
  // Subframes and popups are always refused.
  core.FrameNavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){e.Cancel=true;};core.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
  // Only document requests to Origem are intercepted, and mapped pages are served with no-store so
  // each load reads the embedded copy again.
  core.AddWebResourceRequestedFilter(Origem+"/*",CoreWebView2WebResourceContext.Document);core.WebResourceRequested+=delegate(object sender,CoreWebView2WebResourceRequestedEventArgs e){var pagina=RecursoLocal(e.Request.Uri);if(pagina!=null)e.Response=ambiente.CreateWebResourceResponse(Assembly.GetExecutingAssembly().GetManifestResourceStream(pagina),200,"OK","Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");};
  // Messages are dropped unless they come from the current page, that page maps to a resource and
  // the JSON is at most 32768 characters. The handler relies on dados, estado, erro and gravou
  // after the try block to build the reply.
  core.WebMessageReceived+=delegate(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(e.Source!=core.Source||RecursoLocal(e.Source)==null||e.WebMessageAsJson.Length>32768)return;object dados=null;string estado="Demo · Offline";string erro=null;int requisicao=0;bool gravou=false;try{
    var m=json.Deserialize<MensagemLocal>(e.WebMessageAsJson);if(m==null)return;requisicao=m.requisicao;
    // Close is deferred with BeginInvoke so it runs after this event handler returns, and the flag
    // is cleared first so FormClosing does not prompt.
    if(m.acao=="fechar"){rascunho=false;BeginInvoke(new Action(Close));return;}
    if(m.acao=="rascunho"){rascunho=m.sujo;return;}
    if(m.acao!="carregar"&&m.acao!="salvar"&&m.acao!="api")return;
    var caminho=Diario.Caminho("prinoren-demo");
    using(var d=new Diario(caminho,false,false)){
     // A zero or negative authority stops the request with a message the page can show.
     long autoridadeAtual=autoridade(d);if(autoridadeAtual<=0)throw new InvalidOperationException("Contingência indisponível. Confira a autorização e os dados da Demo.");
     estado=Estado(d);
     if(m.acao=="carregar"){var c=d.LerCardapio();dados=new{produtos=c.produtos,formas=c.formas};}
     else if(m.acao=="api")dados=AtenderMesa(d,m.dados,autoridadeAtual,out gravou);
     else{
      var venda=m.dados;
      // A counter sale is recorded with table 0 and no table action, and the reply shows its code
      // from Diario.CodigoVia.
      var pedido=d.RegistrarVenda(Itens(venda),venda.forma,venda.retirada,0,null,autoridadeAtual,null,0,null);gravou=true;dados=new{mensagem="Via OFFLINE "+Diario.CodigoVia(pedido)+"."};}
    // The status is read again after a write so the pending count includes it. A backup failure
    // only extends the status, because the write has already happened.
    if(gravou){rascunho=false;estado=Estado(d);try{d.Backup(caminho,false,true,null);}catch(Exception){estado+=" · O backup falhou. Confira as opções de recuperação.";}}
    }}catch(Exception x){if(gravou)estado="Demo · Offline · Operação gravada. Confira a fila pela bandeja.";else erro=x is InvalidOperationException?x.Message:"Não foi possível acessar os dados locais. Confira a fila pela bandeja.";}
   // The reply is posted even on error, with erro set. salva is queued only after the reply so the
   // page gets its answer first.
   core.PostWebMessageAsJson(json.Serialize(new{requisicao=requisicao,resposta=dados,estado=estado,erro=erro}));if(gravou)BeginInvoke(salva);};
  core.Navigate(Origem+(abrirMesas?"/admin/mesas":"/novo-pedido"));};
 }
 static Dictionary<ProdutoOffline,int> Itens(VendaLocal venda){
  // An order must have 1 to 60 items, each with a non-empty id and no id repeated (ordinal
  // compare); otherwise it is rejected with one message.
  if(venda==null||venda.itens==null||venda.itens.Length<1||venda.itens.Length>60||venda.itens.Any(i=>i==null||String.IsNullOrEmpty(i.id))||venda.itens.Select(i=>i.id).Distinct(StringComparer.Ordinal).Count()!=venda.itens.Length)throw new InvalidOperationException("Confira os itens do pedido.");
  return venda.itens.ToDictionary(i=>new ProdutoOffline{id=i.id,preco_centavos=i.preco_centavos},i=>i.quantidade);}
 /// <summary>
 /// Emulates the online table API by method and route. gravou is set only after a RegistrarVenda
 /// call returns.
 /// </summary>
 internal static object AtenderMesa(Diario d,VendaLocal req,long autoridade,out bool gravou){
  gravou=false;
  if(autoridade<=0||req==null)throw new InvalidOperationException("Contingência indisponível para mesas.");
  var cardapio=d.LerCardapio();var catalogo=cardapio.produtos_mesa??new ProdutoOffline[0];var vazio=new Dictionary<ProdutoOffline,int>();
  if(req.metodo=="GET"&&req.rota=="/api/admin/pedidos/base")return new{produtos=catalogo.Select(p=>new{id=p.id,nome=p.nome,preco_centavos=p.preco_centavos,disponivel=true}).ToArray()};
  // The table number must be between 1 and mesas_qtd, capped at 100. With mesas_qtd 12, "13" is
  // rejected.
  if(req.metodo=="POST"&&req.rota=="/api/admin/pdv/mesa/abrir"){int numero;if(!int.TryParse(req.mesa,out numero)||numero<1||numero>Math.Min(cardapio.mesas_qtd,100))throw new InvalidOperationException("Escolha uma mesa configurada.");
   var aberta=d.RegistrarVenda(vazio,null,false,numero,"abrir",autoridade,null,0,null);gravou=true;return new{id=aberta};}
  var abertas=d.MesasAbertas();
  // The table list joins the configured tables with any table still open, so an open table outside
  // the current count still appears. servico_bps 1000 shows as 10 (%).
  if(req.metodo=="GET"&&req.rota=="/api/admin/pdv/mesas")return new{offline=true,podeEditar=true,servico_pct=cardapio.servico_bps/100m,configurado=cardapio.mesas_qtd>0,mesas=Enumerable.Range(1,Math.Min(cardapio.mesas_qtd,100)).Union(abertas.Keys).OrderBy(m=>m).Select(m=>new{mesa=m.ToString(),comanda=abertas.ContainsKey(m)?Conta(d,m,abertas[m],catalogo,false):null}).ToArray()};
  const string rotaConta="/api/admin/pdv/pedido?id=";
  // For a GET detail the local id is taken from the query text after "id="; for every other call
  // it comes from req.id.
  string idMesa=req.metodo=="GET"&&req.rota!=null&&req.rota.StartsWith(rotaConta,StringComparison.Ordinal)?req.rota.Substring(rotaConta.Length):req.id;
  // The open table is found by its mesa_local_id. A default pair with a null Value means no match.
  var mesa=abertas.FirstOrDefault(m=>object.Equals(m.Value["mesa_local_id"],idMesa));
  if(mesa.Value==null)throw new InvalidOperationException("Conta local não encontrada. Volte para Mesas.");
  // Editing and cancelling are offered only when the table's dispositivo equals this journal's
  // Dispositivo.
  if(req.metodo=="GET"&&req.rota==rotaConta+idMesa){var conta=Conta(d,mesa.Key,mesa.Value,catalogo,true);bool propria=object.Equals(mesa.Value["dispositivo"],d.Dispositivo);
   return new{offline=true,podeEditar=propria,podeCancelar=propria,pedido=conta,versao_mesa=mesa.Value["versao_mesa"],pago=0,pagamentos=new object[0],formas=cardapio.formas,ajustes=new{servico_pct=Convert.ToInt32(mesa.Value["servico_bps"])/100m,servico_centavos=Convert.ToInt64(conta["total_centavos"])-Convert.ToInt64(conta["subtotal_centavos"])},hist=d.HistoricoMesa(idMesa).Select(r=>new{para=r[0]=="mesa_abrir"?"Mesa aberta":"Itens lançados",quando=r[1]}).ToArray()};}
  // Writes need a table version of at least 1, which is passed to RegistrarVenda with the action.
  if(req.metodo!="POST"||req.versao_mesa<1)throw new InvalidOperationException("Ação indisponível offline.");
  string acao;
  switch(req.rota){case "/api/admin/pdv/itens":acao="itens";break;case "/api/admin/pdv/pagar":acao="fechar";break;case "/api/admin/pedidos/cancelar":acao="cancelar";break;default:throw new InvalidOperationException("Ação indisponível offline.");}
  d.RegistrarVenda(acao=="itens"?Itens(req):vazio,req.forma,false,mesa.Key,acao,autoridade,idMesa,req.versao_mesa,req.motivo);gravou=true;return new{ok=true};}
 /// <summary>
 /// Builds one tab from its history rows, where r[0] is the kind, r[1] the time and r[2] the JSON
 /// record. With detalhe false, itens holds only the item count.
 /// </summary>
 static Dictionary<string,object> Conta(Diario d,int mesa,Dictionary<string,object> dados,ProdutoOffline[] catalogo,bool detalhe){
  var id=(string)dados["mesa_local_id"];var hist=d.HistoricoMesa(id);var itens=new List<object>();int quantos=0;var json=new JavaScriptSerializer();
  foreach(var h in hist.Where(r=>r[0]=="mesa_itens")){
   // A record's itens_locais list is used in place of itens when present.
   var registro=json.Deserialize<Dictionary<string,object>>(h[2]);object lista;if(!registro.TryGetValue("itens_locais",out lista))lista=registro["itens"];
   foreach(Dictionary<string,object> item in (System.Collections.IEnumerable)lista){quantos++;if(!detalhe)continue;
    var produto=(string)item["produto_id"];object nome,preco;
    // Items saved without a name take the name from the current catalog, with a fixed label when
    // the product is gone.
    if(!item.TryGetValue("nome",out nome)){var p=catalogo.FirstOrDefault(x=>x.id==produto);nome=p==null?"Produto do cardápio anterior":p.nome;}
    item.TryGetValue("preco_centavos",out preco);
    itens.Add(new{nome=nome,preco_centavos=preco,quantidade=item["quantidade"],status="aguardando",lancado_em=h[1]});}}
  long subtotal=Convert.ToInt64(dados["subtotal_mesa"]);
  // The service is rounded away from zero: subtotal 1005 with servico_bps 1000 gives 100.5, then
  // 101, so the total is 1106. With no history, criado_em is the current UTC time.
  return new Dictionary<string,object>{{"id",id},{"tipo","mesa"},{"mesa",mesa},{"numero",Diario.CodigoVia(id)},{"status_pagamento","pendente"},{"criado_em",hist.Count==0?DateTime.UtcNow.ToString("o"):hist[0][1]},{"subtotal_centavos",subtotal},{"total_centavos",subtotal+(long)Math.Round(subtotal*Convert.ToDecimal(dados["servico_bps"])/10000m,MidpointRounding.AwayFromZero)},{"itens",detalhe?(object)itens:quantos}};}
 /// <summary>
 /// The status line counts entries in states pendente and enviada, and shows the menu validity in
 /// local time in pt-BR short format.
 /// </summary>
 static string Estado(Diario d){return "Demo · Offline · "+d.Contar("pendente,enviada")+" pendente(s) · Cardápio válido até "+d.LerCardapio().Validade.ToLocalTime().ToString("g",System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));}
}
 }
