/*
 * Builds the offline recovery window and runs its actions against the local sales database at
 * Diario.Caminho("prinoren-demo"). The optional constructor delegates decide which sections
 * appear: podeRecuperar adds the preserved-database notice and the recovery menu, conciliar adds
 * the conflict section, and reimprimir adds the reprint section. The owner pushes fresh data in
 * through Atualizar, AtualizarVias and AtualizarConflitos. User actions read or change the
 * database through short-lived Diario instances. The EmRecuperacao flag is shared by every action,
 * so only one recovery or reconciliation runs at a time. After a change that matters, the salva
 * callback is called so the owner can refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RalteNix {
internal sealed class VendaOfflineForm : JanelaPrinoren {
  private readonly Label conexao = new Label {AutoSize=true,MaximumSize=new Size(560,0)};
  private readonly Label validade = new Label {AutoSize=true,MaximumSize=new Size(560,0)};
  private readonly Label resultado = new Label {AutoSize=true,MaximumSize=new Size(560,0)};
  private readonly Label avisoPreservado = new Label {AutoSize=true,MaximumSize=new Size(530,0)};
  /// <summary>
  /// Holds the last menu passed to Atualizar. DetalhesConflito looks up product names in it; when
  /// it is null, item ids are shown instead of names.
  /// </summary>
  private CardapioOffline copia;
  private readonly ComboBox vias = new ComboBox {Width=530,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Vias offline"};
  private readonly Button reimprimirVia = new Button {Text="&Reimprimir",AutoSize=true,Enabled=false};
  private readonly Label detalheVia = new Label {AutoSize=true,MaximumSize=new Size(530,0)};
  /// <summary>
  /// Each entry is laid out as id at [0], state at [1], last send timestamp at [2] and detail text
  /// at [3], in the same order as the items in the vias combo box.
  /// </summary>
  private List<string[]> listaVias = new List<string[]>();
  private readonly ComboBox conflitos = new ComboBox {Width=530,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Vendas em conflito"};
  private readonly Label motivoConflito = new Label {AutoSize=true,MaximumSize=new Size(530,0)};
  private readonly Label acessoConflito = new Label {AutoSize=true,MaximumSize=new Size(530,0)};
  private readonly Button detalhes = new Button {Text="Ver &detalhes",AutoSize=true};
  private readonly Button reenviar = new Button {Text="&Tentar de novo",AutoSize=true};
  private readonly Button descartar = new Button {Text="Descartar com &justificativa",AutoSize=true};
  private readonly Button exportar = new Button {Text="&Exportar para conferência",AutoSize=true};
  /// <summary>
  /// Parallel to the conflitos combo box items, so a combo index is also an index into this list.
  /// </summary>
  private List<ConflitoOffline> listaConflitos = new List<ConflitoOffline>();
  /// <summary>
  /// Set by AtualizarConflitos and cleared when the server rejects a call for a reason other than
  /// 400 or 409. While false, the resend, discard and export buttons stay disabled.
  /// </summary>
  private bool podeConciliar;
  private static readonly System.Globalization.CultureInfo Brasil = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
  /// <summary>
  /// True while a recovery action or reconciliation is running. Acao, the reprint handler and
  /// Conciliar all refuse to start while it is set, so actions never overlap.
  /// </summary>
  internal bool EmRecuperacao{get;private set;}
  /// <summary>
  /// Sections are added to the table in a fixed order: connection, preserved notice, menu validity,
  /// result, conflicts, reprints, then the recovery menu. A section whose delegate is null is left
  /// out entirely, and the later row layout follows this add order.
  /// </summary>
  internal VendaOfflineForm(Action salva,Func<bool> podeRecuperar=null,Func<string,System.Threading.Tasks.Task> reimprimir=null,Func<string,System.Threading.Tasks.Task<Tuple<int,string>>> conciliar=null){Text="PRINOREN | Recuperação offline (Demo)";ClientSize=new Size(620,560);MinimumSize=new Size(480,430);StartPosition=FormStartPosition.CenterScreen;BackColor=ColorTranslator.FromHtml("#FFFFFF");ForeColor=ColorTranslator.FromHtml("#0F172A");Font=new Font("Arial",12F);
    TableLayoutPanel table=new TableLayoutPanel {Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(24),ColumnCount=1};
    table.Controls.Add(conexao);if(podeRecuperar!=null)table.Controls.Add(avisoPreservado);table.Controls.Add(validade);table.Controls.Add(resultado);
    // The conflict buttons all go through Conciliar with a different action string.
    // AtualizarAcoesConflito runs at the end so the buttons start disabled until
    // AtualizarConflitos grants permission.
    if(conciliar!=null){string arquivo=Diario.Caminho("prinoren-demo");
      conflitos.SelectedIndexChanged+=(remetente,args)=>AtualizarAcoesConflito();
      detalhes.Click+=(s,args)=>{if(ConflitoSelecionado!=null)DetalhesConflito(ConflitoSelecionado);};
      reenviar.Click+=async(s,args)=>await Conciliar(arquivo,conciliar,salva,"conferir");
      descartar.Click+=async(s,args)=>await Conciliar(arquivo,conciliar,salva,"descartar");
      exportar.Click+=async(s,args)=>await Conciliar(arquivo,conciliar,salva,"exportar");
      FlowLayoutPanel acoesConflito=new FlowLayoutPanel {AutoSize=true,MaximumSize=new Size(530,0)};
      table.Controls.Add(new Label {Text="Conflitos",AutoSize=true,Margin=new Padding(3,14,3,0)});table.Controls.Add(conflitos);table.Controls.Add(motivoConflito);table.Controls.Add(acessoConflito);acoesConflito.Controls.AddRange(new Control[]{detalhes,reenviar,descartar,exportar});table.Controls.Add(acoesConflito);AtualizarAcoesConflito();}
    if(reimprimir!=null){table.Controls.Add(new Label {Text="V&ias offline",AutoSize=true});table.Controls.Add(vias);table.Controls.Add(detalheVia);table.Controls.Add(reimprimirVia);
      // Enables reprint only when an entry is selected. The detail label combines v[3] with the
      // last send time when v[2] parses, shown in local time in pt-BR short format.
      vias.SelectedIndexChanged+=(s,e)=>{reimprimirVia.Enabled=vias.SelectedIndex>=0;string[] v=reimprimirVia.Enabled?listaVias[vias.SelectedIndex]:null;detalheVia.Text=v==null?"":(v[3]??"");DateTimeOffset envio;if(v!=null&&DateTimeOffset.TryParse(v[2],out envio))detalheVia.Text+=(detalheVia.Text.Length==0?"":" ")+"Último envio: "+envio.ToLocalTime().ToString("g",Brasil);};
      // podeRecuperar, when given, is checked again after the modal confirmation, because the state
      // can change while the dialog is open. Passing either check does not set EmRecuperacao during
      // the awaited reprint.
      reimprimirVia.Click+=async(s,e)=>{if(vias.SelectedIndex<0)return;if(EmRecuperacao||podeRecuperar!=null&&!podeRecuperar()){resultado.Text="Aguarde a operação em andamento.";return;}string id=listaVias[vias.SelectedIndex][0];if(!Confirmar("Confira se a via OFFLINE "+Diario.CodigoVia(id)+" já saiu na impressora ou se está na fila do Windows antes de reimprimir. Reimprimir agora?")||podeRecuperar!=null&&!podeRecuperar())return;await reimprimir(id);};}
    if(podeRecuperar!=null){FlowLayoutPanel menu=new FlowLayoutPanel {AutoSize=true,MaximumSize=new Size(530,0)};
      string arquivo=Diario.Caminho("prinoren-demo");
      // A Diario is opened only for the backup and disposed right after, so no database handle
      // outlives the click.
      Acao(menu,"Fazer backup agora",podeRecuperar,()=>{if(!Confirmar("Criar uma cópia protegida nesta conta do Windows?"))return;using(Diario banco=new Diario(arquivo,false,false))banco.Backup(arquivo,true,false,null);resultado.Text="Backup concluído.";});
      // The warning comes from the count of unsent sales when ContarParaRestaurar returns one,
      // otherwise from AvisoRecuperacao. BeginInvoke queues salva to run after this handler
      // returns, which is after Acao's finally has cleared EmRecuperacao.
      Acao(menu,"Restaurar backup",podeRecuperar,()=>{int? preservadas=Diario.ContarParaRestaurar(arquivo);string aviso=preservadas.HasValue?"Há "+preservadas.Value+" vendas ainda não enviadas neste computador. Elas serão mantidas na fila.":Diario.AvisoRecuperacao(arquivo);AtualizarAvisoPreservado();if(!Confirmar("Restaurar a cópia válida mais recente? O banco atual ficará guardado separadamente.\r\n"+aviso))return;Diario.Restaurar(arquivo,null);resultado.Text="Backup restaurado. Confira a lista de pendências antes de retomar as vendas.";BeginInvoke(salva);});
      // Export has its own menu button only when there is no conflict section; otherwise it is
      // reached through the conflict export button, which first asks the server.
      if(conciliar==null)Acao(menu,"Exportar pendências",podeRecuperar,()=>Exportar(arquivo));
      Acao(menu,"Importar pendências",podeRecuperar,()=>Importar(arquivo,salva));
      // Proceeds only when ContarParaRestaurar gives no count and a preserved database exists;
      // otherwise it shows the damaged-database message. Atualizar with a null menu then marks the
      // offline menu as missing.
      Acao(menu,"Começar um banco novo",podeRecuperar,()=>{if(Diario.ContarParaRestaurar(arquivo).HasValue||!Diario.TemBancoPreservado(arquivo)){resultado.Text="Esta ação está disponível quando o banco atual está danificado.";return;}if(!Confirmar("Começar um banco vazio? As vendas antigas ficarão guardadas na pasta preservada. Conecte a Demo para baixar o cardápio."))return;Diario.ComecarBancoNovo(arquivo);Atualizar("Banco novo criado.",null);resultado.Text="Banco novo criado. Conecte a Demo para baixar o cardápio.";BeginInvoke(salva);});
      Acao(menu,"Importar de banco preservado",podeRecuperar,()=>RevisarBanco(arquivo,salva,true));
      Acao(menu,"Marcar banco preservado como revisado",podeRecuperar,()=>RevisarBanco(arquivo,salva,false));
      Acao(menu,"Pasta extra de backup",podeRecuperar,()=>ConfigurarPasta(arquivo));
      table.Controls.Add(menu);}
    // Gives every control its own row, numbered in the order it was added, in the single-column
    // table.
    table.RowCount=table.Controls.Count;for(int i=0;i<table.Controls.Count;i++)table.SetCellPosition(table.Controls[i],new TableLayoutPanelCellPosition(0,i));
    Controls.Add(table);
  }
  /// <summary>
  /// Maps the combo selection to its conflict. This works because AtualizarConflitos rebuilds the
  /// items and listaConflitos together, in the same order.
  /// </summary>
  private ConflitoOffline ConflitoSelecionado=>conflitos.SelectedIndex<0?null:listaConflitos[conflitos.SelectedIndex];
  /// <summary>
  /// Converts an integer number of centavos to reais before formatting; for example, 1250 becomes
  /// 12.50 and is shown as Brazilian currency.
  /// </summary>
  private static string Dinheiro(int centavos){return(centavos/100M).ToString("C",Brasil);}
  /// <summary>
  /// Does nothing when the conflict section was never added. Each item reads as optional "Mesa n •
  /// ", then the sale code, the local date (or the raw text when it does not parse), then the
  /// total, or "total indisponível" when the total is zero or less.
  /// </summary>
  internal void AtualizarConflitos(List<ConflitoOffline> novas,bool autorizado){if(conflitos.Parent==null)return;ConflitoOffline selecionado=ConflitoSelecionado;podeConciliar=autorizado;conflitos.BeginUpdate();conflitos.Items.Clear();listaConflitos=novas;foreach(ConflitoOffline c in novas){object mesa;string origem=c.Venda.TryGetValue("mesa",out mesa)?"Mesa "+mesa+" • ":"";DateTimeOffset quando;string data=DateTimeOffset.TryParse(c.Data,out quando)?quando.ToLocalTime().ToString("g",Brasil):c.Data;conflitos.Items.Add(origem+Diario.CodigoVia(c.Id)+" · "+data+" · "+(c.Total>0?Dinheiro(c.Total):"total indisponível"));}
    // Keeps the previous selection when a conflict with the same Id and Variante is still present;
    // FindIndex returns -1 when none matches, and Math.Max turns that into the first item. An
    // empty list leaves nothing selected.
    if(novas.Count>0)conflitos.SelectedIndex=Math.Max(0,novas.FindIndex(c=>selecionado!=null&&c.Id==selecionado.Id&&c.Variante==selecionado.Variante));conflitos.EndUpdate();AtualizarAcoesConflito();}
  /// <summary>
  /// Details need only a selection. Resend also needs PodeReenviar. Export needs permission but no
  /// selection. All changing actions stay disabled while EmRecuperacao is set.
  /// </summary>
  private void AtualizarAcoesConflito(){ConflitoOffline c=ConflitoSelecionado;motivoConflito.Text=c==null?"Nenhum conflito para conferir.":c.Motivo;acessoConflito.Text=podeConciliar?"":"Somente leitura. Entre no painel da Demo com permissão para editar pedidos.";detalhes.Enabled=c!=null;reenviar.Enabled=podeConciliar&&!EmRecuperacao&&c!=null&&c.PodeReenviar;descartar.Enabled=podeConciliar&&!EmRecuperacao&&c!=null;exportar.Enabled=podeConciliar&&!EmRecuperacao;}
  private void DetalhesConflito(ConflitoOffline c){List<string> linhas=new List<string>{"Venda "+Diario.CodigoVia(c.Id),c.Motivo,"","Itens locais"};object value;
    // Items are named from the table catalog when the sale has a "mesa" key and from the general
    // catalog otherwise, falling back to the raw produto_id when no copy or no match exists.
    if(c.Venda.TryGetValue("itens",out value)&&value is System.Collections.IList){foreach(Dictionary<string,object> item in ((System.Collections.IList)value).OfType<Dictionary<string,object>>()){string itemId=Convert.ToString(item["produto_id"]);ProdutoOffline[] catalogo=copia==null?null:c.Venda.ContainsKey("mesa")?copia.produtos_mesa:copia.produtos;ProdutoOffline produto=catalogo==null?null:catalogo.FirstOrDefault(p=>p.id==itemId);linhas.Add(item["quantidade"]+" × "+(produto==null?itemId:produto.nome));}}
    // Payment values are converted to decimal and formatted directly as reais, unlike totals,
    // which are held in centavos.
    linhas.Add("");linhas.Add("Pagamento local");if(c.Venda.TryGetValue("pagamentos",out value)&&value is System.Collections.IList)foreach(Dictionary<string,object> pagamento in ((System.Collections.IList)value).OfType<Dictionary<string,object>>())linhas.Add(pagamento["forma"]+" · "+Convert.ToDecimal(pagamento["valor"]).ToString("C",Brasil));
    using(JanelaCodigo janela=new JanelaCodigo{Text="Detalhes da venda",ClientSize=new Size(480,340),StartPosition=FormStartPosition.CenterParent,Font=Font}){TextBox campo=new TextBox {Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=string.Join(Environment.NewLine,linhas),AccessibleName="Itens e pagamento locais"};Button fechar=new Button {Dock=DockStyle.Bottom,Text="Fechar",DialogResult=DialogResult.Cancel};janela.Controls.Add(campo);janela.Controls.Add(fechar);janela.CancelButton=fechar;janela.ShowDialog(this);}}
  /// <summary>
  /// The confirm button is enabled only while Diario.JustificativaValida accepts the text. Returns
  /// the trimmed reason, or null when the dialog is cancelled or closed.
  /// </summary>
  private string Justificativa(){using(JanelaCodigo janela=new JanelaCodigo{Text="Descartar venda em conflito",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,StartPosition=FormStartPosition.CenterParent,Font=Font}){FlowLayoutPanel panel=new FlowLayoutPanel {AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12)};TextBox campo=new TextBox {Width=400,MaxLength=300,AccessibleName="Justificativa do descarte"};Button ok=new Button {Text="Confirmar descarte",AutoSize=true,DialogResult=DialogResult.OK,Enabled=false};Button cancelar=new Button {Text="Cancelar",AutoSize=true,DialogResult=DialogResult.Cancel};campo.TextChanged+=(s,args)=>ok.Enabled=Diario.JustificativaValida(campo.Text);panel.Controls.Add(new Label {AutoSize=true,MaximumSize=new Size(400,0),Text="A venda ficará guardada no histórico. Informe de 10 a 300 caracteres, sem dados pessoais."});panel.Controls.Add(campo);panel.Controls.Add(ok);panel.Controls.Add(cancelar);janela.Controls.Add(panel);janela.CancelButton=cancelar;return janela.ShowDialog(this)==DialogResult.OK?campo.Text.Trim():null;}}
  /// <summary>
  /// Export is the only action that runs without a selected conflict. EmRecuperacao is set before
  /// any await, so a second click cannot start another reconciliation during the network call.
  /// </summary>
  private async System.Threading.Tasks.Task Conciliar(string arquivo,Func<string,System.Threading.Tasks.Task<Tuple<int,string>>> enviar,Action salva,string acao){if(!podeConciliar||EmRecuperacao)return;ConflitoOffline selecionado=ConflitoSelecionado;if((acao!="exportar")&&selecionado==null)return;EmRecuperacao=true;AtualizarAcoesConflito();bool confirmada=false;
      // totalAnterior starts from the local total and is replaced by the revision's earlier total
      // for revised sales.
      try{var json=new System.Web.Script.Serialization.JavaScriptSerializer();string enviado=null;int totalAnterior=selecionado==null?0:selecionado.Total;
        // A cancelled reason dialog returns inside the try, so the finally still clears
        // EmRecuperacao.
        if(acao=="descartar"){string justificativa=Justificativa();if(justificativa==null)return;enviado=json.Serialize(new {acao,id_operacao=selecionado.Id,variante=selecionado.Chave,motivo=justificativa});}
        // For a sale that was already revised offline, the payload carries the revision's origem
        // id and anterior total instead of the sale's own id and total, so the server compares
        // against the first version.
        if(acao=="conferir"){if(!selecionado.PodeReenviar)return;object raw;Dictionary<string,object> revisao=selecionado.Venda.TryGetValue("revisao_offline",out raw)?raw as Dictionary<string,object>:null;enviado=json.Serialize(new {acao,id_operacao=revisao==null?(object)selecionado.Id:revisao["origem"],total_local_centavos=selecionado.Total,itens=selecionado.Venda["itens"],pagamentos=selecionado.Venda["pagamentos"],total_original_centavos=revisao==null?(object)selecionado.Total:revisao["anterior"]});if(revisao!=null)totalAnterior=Convert.ToInt32(revisao["anterior"]);}
        // Export passes a null payload. If the response is not classified as confirmed: a 400 or
        // 409 keeps permission and shows the server's "erro" text when present; any other status,
        // or no response, revokes permission until the next AtualizarConflitos call.
        Tuple<int,string> resposta=await enviar(enviado);if(IsDisposed)return;if(resposta==null||Sinc.Classificar(resposta.Item1,resposta.Item2,false)!="confirmada"){if(resposta==null||resposta.Item1!=400&&resposta.Item1!=409)podeConciliar=false;Dictionary<string,object> erro=resposta==null?null:ConflitoOffline.Ler(resposta.Item2);resultado.Text=resposta!=null&&(resposta.Item1==400||resposta.Item1==409)&&erro.ContainsKey("erro")?Convert.ToString(erro["erro"]):"Conecte-se ao painel da Demo com permissão para editar pedidos e tente novamente.";return;}
        if(acao=="exportar"){Exportar(arquivo);return;}
        // A resend takes two rounds: the first reply gives the server total, and a null send
        // confirms it after the user accepts. For example, an original 5000 against a server 5450
        // shows a difference of 4,50 reais.
        if(acao=="conferir"){int totalNovo=Convert.ToInt32(ConflitoOffline.Ler(resposta.Item2)["total_centavos"]);string pergunta="Venda "+Diario.CodigoVia(selecionado.Id)+Environment.NewLine+"Total original: "+Dinheiro(totalAnterior)+Environment.NewLine+"Total do servidor: "+Dinheiro(totalNovo)+Environment.NewLine+"Diferença: "+Dinheiro(totalNovo-totalAnterior)+Environment.NewLine+"O servidor registrará o pagamento com esse total. Confirme somente depois de conferir o valor recebido. Aceitar e reenviar?";if(!Confirmar(pergunta))return;Tuple<int,string> confirmacao=await enviar(null);if(IsDisposed)return;if(confirmacao==null||Sinc.Classificar(confirmacao.Item1,confirmacao.Item2,false)!="confirmada"){podeConciliar=false;resultado.Text="Entre novamente no painel da Demo para reenviar.";return;}}
        // Only a queued resend sets confirmada; a discard reports its result but never triggers
        // salva.
        Diario banco=new Diario(arquivo,false,false);try{if(acao=="descartar")resultado.Text=banco.DescartarConflito(selecionado,resposta)?"Venda descartada e mantida no histórico.":"O descarte local ainda precisa de conferência.";else{confirmada=banco.ReenviarConflito(selecionado,resposta,true)!=null;resultado.Text=confirmada?"Nova versão na fila de sincronização.":"A venda não está disponível para reenvio.";}
          // The connection text and the conflict list are reloaded from the same open database
          // before it is disposed.
          conexao.Text=Sinc.Resumo(banco,"online");AtualizarConflitos(banco.Conflitos(),podeConciliar);}finally{if(banco!=null)banco.Dispose();}
      }catch(Exception){if(!IsDisposed)resultado.Text="A conciliação não foi concluída neste computador. Confira a conexão e tente novamente.";}
      finally{EmRecuperacao=false;if(!IsDisposed)AtualizarAcoesConflito();}
      // salva runs after the finally, so the owner sees EmRecuperacao already cleared and the
      // buttons already refreshed.
      if(confirmada&&!IsDisposed)salva();}
  private sealed class JanelaCodigo : JanelaPrinoren {}
  /// <summary>
  /// Builds a recovery menu button around the shared guard. Because executar runs synchronously,
  /// the flag covers the whole action; any exception ends up in the result label with its message,
  /// and the preserved notice is always refreshed afterwards.
  /// </summary>
  private void Acao(Control menu,string titulo,Func<bool> podeRecuperar,Action executar){Button b=new Button {Text=titulo,AutoSize=true};b.Click+=(s,e)=>{if(EmRecuperacao||!podeRecuperar()){resultado.Text="Aguarde a operação em andamento e tente novamente na Demo.";return;}EmRecuperacao=true;try{executar();}catch(Exception ex){resultado.Text="A ação não foi concluída. "+ex.Message;}finally{EmRecuperacao=false;AtualizarAvisoPreservado();}};menu.Controls.Add(b);}
  /// <summary>
  /// The default button is No, so pressing Enter by accident declines the destructive action.
  /// </summary>
  private bool Confirmar(string mensagem)=>MessageBox.Show(this,mensagem,Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
  /// <summary>
  /// Returns early when the notice was never added to the layout. IO and access errors leave the
  /// previous text and visibility unchanged, and an empty notice is hidden.
  /// </summary>
  private void AtualizarAvisoPreservado(){if(avisoPreservado.Parent==null)return;try{avisoPreservado.Text=Diario.AvisoRecuperacao(Diario.Caminho("prinoren-demo"));}catch(IOException){return;}catch(UnauthorizedAccessException){return;}avisoPreservado.Visible=avisoPreservado.Text.Length!=0;}
  /// <summary>
  /// Lets the user pick one of the pending preserved folders, then imports its sales or marks it as
  /// reviewed, depending on importar.
  /// </summary>
  private void RevisarBanco(string arquivo,Action salva,bool importar){if(!File.Exists(arquivo)){resultado.Text="Restaure um backup ou comece um banco novo para receber as vendas preservadas.";return;}
    string[] pendentes=Diario.PreservadosPendentes(arquivo);if(pendentes.Length==0){resultado.Text="Nenhum banco preservado aguarda revisão.";return;}
    using(FolderBrowserDialog seletor=new FolderBrowserDialog {SelectedPath=pendentes[0],ShowNewFolderButton=false,Description="Selecione a pasta do banco preservado que aguarda revisão."}){
      // The chosen path must match one of the pending folders, ignoring case. The thrown exception
      // is caught by Acao and its message is shown to the user.
      if(seletor.ShowDialog(this)!=DialogResult.OK)return;string escolhida=pendentes.FirstOrDefault(p=>string.Equals(p,seletor.SelectedPath,StringComparison.OrdinalIgnoreCase));if(escolhida==null)throw new IOException("Escolha uma das pastas preservadas listadas no aviso.");
      if(importar){if(!Confirmar("Importar as vendas pendentes e em conflito da pasta "+escolhida+"?"))return;resultado.Text=Diario.ImportarPreservado(arquivo,escolhida)+" registro(s) novo(s) importado(s). Confira os conflitos.";BeginInvoke(salva);}
      else{if(!Confirmar("Dispensar a recuperação das possíveis vendas desta pasta? O aviso será encerrado para esta pasta. Os arquivos ficarão guardados."+Environment.NewLine+escolhida))return;Diario.RevisarPreservado(arquivo,escolhida);resultado.Text="Banco marcado como revisado. Arquivos preservados em "+escolhida;}}}
  private void Exportar(string arquivo){if(!Confirmar("Exportar pendências e conflitos da Demo para transferir a outro computador?"))return;
    // The export code is a new GUID in "N" format, which is 32 hex characters and matches the
    // 32-character limit on the import code field. It is shown to the user after the file is
    // written.
    using(SaveFileDialog d=new SaveFileDialog {Filter="Pendências PRINOREN (*.prinoren)|*.prinoren",FileName="pendencias-demo.prinoren"}){if(d.ShowDialog(this)!=DialogResult.OK)return;string codigo=Guid.NewGuid().ToString("N");using(Diario banco=new Diario(arquivo,false,false))Diario.GravarArquivo(d.FileName,banco.Exportar(codigo));Codigo("Guarde este código separado do arquivo. Ele será pedido na importação.",codigo);resultado.Text="Pendências exportadas.";}}
  private void Importar(string arquivo,Action salva){if(!Confirmar("Importar pendências da Demo? As operações novas poderão ser enviadas ao servidor quando houver conexão."))return;
    // Packages larger than PacoteOffline.MaxBytes (64 MiB) are rejected before reading, and
    // the code is asked for before the size check.
    using(OpenFileDialog d=new OpenFileDialog {Filter="Pendências PRINOREN (*.prinoren)|*.prinoren"}){if(d.ShowDialog(this)!=DialogResult.OK)return;string codigo=Codigo("Digite o código recebido de quem exportou o arquivo.",null);if(codigo==null)return;if(new FileInfo(d.FileName).Length>PacoteOffline.MaxBytes)throw new InvalidDataException("O pacote é grande demais.");using(Diario banco=new Diario(arquivo,false,false))resultado.Text=banco.Importar(File.ReadAllBytes(d.FileName),codigo)+" operação(ões) nova(s) importada(s).";BeginInvoke(salva);}}
  /// <summary>
  /// Has two modes: given a valor, it shows that text read-only with a Fechar button; given null,
  /// it takes masked input. Returns the field text on OK, or null when the dialog is closed.
  /// </summary>
  private string Codigo(string mensagem,string valor){using(JanelaCodigo janela=new JanelaCodigo{Text="Código de recuperação",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,StartPosition=FormStartPosition.CenterParent,Font=Font}){FlowLayoutPanel panel=new FlowLayoutPanel {AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12)};TextBox campo=new TextBox {Width=400,Text=valor??"",ReadOnly=valor!=null,UseSystemPasswordChar=valor==null,MaxLength=32,AccessibleName="Código de recuperação"};Button ok=new Button {AutoSize=true,Text=valor==null?"Importar":"Fechar",DialogResult=DialogResult.OK};panel.Controls.Add(new Label {Text=mensagem,AutoSize=true,MaximumSize=new Size(400,0)});panel.Controls.Add(campo);panel.Controls.Add(ok);janela.Controls.Add(panel);janela.AcceptButton=ok;return janela.ShowDialog(this)==DialogResult.OK?campo.Text:null;}}
  /// <summary>
  /// The default button is Cancel. Yes asks for a folder; No keeps pasta empty, which turns the
  /// extra folder off.
  /// </summary>
  private void ConfigurarPasta(string arquivo){DialogResult r=MessageBox.Show(this,"Deseja escolher uma pasta adicional? Sim para escolher, Não para desativar.",Text,MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);if(r==DialogResult.Cancel)return;string pasta="";
    if(r==DialogResult.Yes){using(FolderBrowserDialog seletor=new FolderBrowserDialog {SelectedPath=Diario.PastaExtra(arquivo)}){if(seletor.ShowDialog(this)!=DialogResult.OK)return;pasta=seletor.SelectedPath;}}
    Diario.DefinirPastaExtra(arquivo,pasta);resultado.Text=pasta.Length==0?"Pasta extra desativada.":"Pasta extra definida. Use Fazer backup agora para criar a primeira cópia.";}
  /// <summary>
  /// Remembers the selected id before the list is replaced, so the same entry can be selected again
  /// afterwards.
  /// </summary>
  internal void AtualizarVias(List<string[]> novas){string selecionada=vias.SelectedIndex<0?null:listaVias[vias.SelectedIndex][0];listaVias=novas;vias.BeginUpdate();vias.Items.Clear();
    // The state "incerta" is shown as a warning to check the printer; any other state is shown as
    // it is.
    foreach(string[] v in novas){string estado=v[1]=="incerta"?"talvez impressa — conferir":v[1];vias.Items.Add(Diario.CodigoVia(v[0])+" · "+estado);}
    // When the old id is found at index 2, Max(2,0) selects it. When it is missing, Max(-1,0)
    // selects the first entry. For an empty list, Max(-1,-1) clears the selection.
    vias.SelectedIndex=Math.Max(novas.FindIndex(v=>v[0]==selecionada),novas.Count==0?-1:0);vias.EndUpdate();}
  internal void Atualizar(string estado,CardapioOffline cardapio){
    conexao.Text=estado;copia=cardapio;AtualizarAvisoPreservado();
    // The menu counts as valid only while its Validade is after the current instant. Comparing
    // DateTimeOffset values uses the absolute time, so the offsets cannot cause a mismatch.
    validade.Text=cardapio!=null&&cardapio.Validade>DateTimeOffset.UtcNow?"Cardápio válido até "+cardapio.Validade.ToLocalTime().ToString("dd/MM HH:mm",Brasil):"Cardápio offline ausente ou vencido. Abra o painel na loja Demo com internet para atualizá-lo.";}
}}
