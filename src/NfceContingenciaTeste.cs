/*
 * Runs an offline self-test of contingency consumer invoice issuing: it builds one fixed order,
 * emits and signs it with a throwaway self-signed certificate, and checks the XML, QR code,
 * receipt text and printer bytes against fixed expectations. Run drives everything, using Assert
 * to stop at the first failure and Recusa to require that bad input is rejected with an
 * ArgumentException naming the reason. The same XML string feeds the signature, QR, receipt and
 * printer checks, so all of them describe one note. A1 repeats issuing against the user's
 * certificate store and runs only when an environment variable asks for it. Optional schema
 * validation and file output follow, and each is skipped when its folder argument is null or
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace RalteNix {

// Teste sem rede, sem Sefaz e sem drivers; só no assinador.
// O XML e o DANFE são comparados com um vetor fixo: a data e o cNF são fixados na emissão para que a assinatura se repita.
// O QR é conferido pelo mesmo certificado da assinatura, e o QR impresso tem de ser igual ao do XML byte a byte.
// Em máquina com A1 novo: PRINOREN_TESTE_A1=1 roda também o teste de importação no repositório do Windows.
internal static class NfceContingenciaTeste {
  /// <summary>
  /// Fixed order in JSON: the calculo totals are integers in cents (4000 becomes 40.00), while
  /// items carry decimal strings and payments carry whole reais; several rejection tests edit this
  /// text with string Replace, so those exact substrings must stay as they are.
  /// </summary>
  internal const string PEDIDO = @"{""emitente"":{""cnpj"":""11222333000181"",""razaoSocial"":""EMPRESA FICTICIA LTDA"",""inscricaoEstadual"":""0700000000100"",
""logradouro"":""RUA FICTICIA"",""numero"":""100"",""bairro"":""CENTRO"",""codigoMunicipio"":""5300108"",""municipio"":""BRASILIA"",""uf"":""DF"",""cep"":""70000000"",""crt"":""1""},
""configuracao"":{""tpAmb"":""2"",""serie"":""2"",""urlQrCode"":""https://www.fazenda.df.gov.br/nfce/qrcode"",""urlChave"":""www.fazenda.df.gov.br/nfce/consulta""},
""nota"":{""numero"":2,""dhEmi"":""2026-12-05T13:40:00-03:00"",""dhCont"":""2026-12-05T13:35:00-03:00"",""xJust"":""Sem conexao com a internet na loja (teste ficticio)""},
""calculo"":{""versao"":2,""produtos"":4000,""desconto"":400,""frete"":0,""acrescimo"":0,""gorjeta"":0,""final"":3600,""indicadorPresenca"":""1"",
""itens"":[{""codigoProduto"":""p1"",""nomeProduto"":""Pao de queijo"",""ncmProduto"":""19059090"",""cfop"":""5102"",""tipoItem"":""00"",""unidadeMedidaProduto"":""UN"",""unidadeTributavel"":""UN"",""quantidade"":""2"",""valorUnitario"":""10.00"",""valorTotal"":""20.00"",""origemProduto"":""0"",""icmsCsosn"":""102"",""pisCst"":""49"",""pisAliquota"":""0"",""cofinsCst"":""49"",""cofinsAliquota"":""0"",""desconto"":""2.00""},
{""codigoProduto"":""p2"",""nomeProduto"":""Cafe coado"",""ncmProduto"":""21011110"",""cfop"":""5405"",""tipoItem"":""00"",""unidadeMedidaProduto"":""UN"",""unidadeTributavel"":""UN"",""quantidade"":""1"",""valorUnitario"":""20.00"",""valorTotal"":""20.00"",""origemProduto"":""0"",""icmsCsosn"":""500"",""pisCst"":""07"",""pisAliquota"":""0"",""cofinsCst"":""07"",""cofinsAliquota"":""0"",""desconto"":""2.00""}],
""pagamentos"":[{""tipo"":""01"",""valor"":20,""indicadorPagamento"":""0""},{""tipo"":""03"",""valor"":16,""indicadorPagamento"":""0"",""tipoIntegracao"":""2""}]}}";

  /// <summary>
  /// Expected receipt for PEDIDO at width 80, compared character for character; because tpAmb is 2,
  /// the first item is expected to print the homologation notice in place of its own name, and the
  /// access key is grouped in blocks of four digits.
  /// </summary>
  internal const string DANFE = @"             EMPRESA FICTICIA LTDA
            CNPJ: 11.222.333/0001-81
RUA FICTICIA, 100, CENTRO, BRASILIA, DF, 70000000
       Documento Auxiliar da Nota Fiscal
            de Consumidor Eletrônica
------------------------------------------------
            EMITIDA EM CONTINGÊNCIA
            Pendente de autorização
------------------------------------------------
      EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO -
                SEM VALOR FISCAL
------------------------------------------------
Código Descrição
Qtde Un x Valor unit.                Valor total
p1 NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL
  2 UN x 10,00                             20,00
p2 Cafe coado
  1 UN x 20,00                             20,00
------------------------------------------------
Qtde. total de itens                           2
Valor total R$                             40,00
Desconto R$                                 4,00
Valor a pagar R$                           36,00
FORMA DE PAGAMENTO                 VALOR PAGO R$
Dinheiro                                   20,00
Cartão de Crédito                          16,00
------------------------------------------------
        Consulte pela Chave de Acesso em
      www.fazenda.df.gov.br/nfce/consulta
         5326 1211 2223 3300 0181 6500
            2000 0000 0291 2345 6788
------------------------------------------------
          CONSUMIDOR NÃO IDENTIFICADO
               NFC-e nº 2 Série 2
              05/12/2026 13:40:00
            EMITIDA EM CONTINGÊNCIA
            Pendente de autorização
            Entrada em contingência:
              05/12/2026 13:35:00
";

  /// <summary>
  /// The 44-digit access key that Emitir must produce for PEDIDO with cNF 12345678; positions 35 to
  /// 42 hold the cNF and the last digit, 8, is the check digit over the first 43.
  /// </summary>
  internal const string CHAVE = "53261211222333000181650020000000029123456788";

  /// <summary>
  /// Throws on the first failed check, so Run ends at that point and the message names the check.
  /// </summary>
  static void Assert(bool ok, string nome) { if (!ok) throw new Exception("Assert NFC-e: " + nome); }

  // Recusa: a chamada deve lançar exceção de argumento cuja mensagem cite o motivo.
  static void Recusa(Func<object> f, string nome, string motivo = "") {
    // Any other exception type escapes Recusa, and a call that returns normally leaves recusou
    // false, so both cases fail the assertion; an empty motivo matches any message because
    // Contains("") is true.
    bool recusou = false;
    try { f(); } catch (ArgumentException e) { recusou = e.Message.Contains(motivo); }
    Assert(recusou, nome);
  }

  // A1 roda contra o repositório de verdade: importação, seleção, QR, DANFE e recusas.
  // Só em máquina manual, porque grava e apaga certificados no repositório do usuário.
  static void A1(X509Certificate2 emMemoria) {
    // Random per-run password for every PFX exported here, so no fixed password is stored with the
    // test.
    string senha = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    DateTime agora = DateTime.Now;

    // Opens a read-only store on each call so it sees the current contents; validOnly is false, so
    // self-signed test certificates are still found.
    Func<string, bool> noRepositorio = thumb => {
      using (X509Store loja = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
        loja.Open(OpenFlags.ReadOnly);
        return loja.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0;
      }
    };

    // One key pair backs all three certificates; they still get different thumbprints because
    // subject and validity differ.
    using (RSA rsa = RSA.Create(2048)) {
      X509Certificate2 Gere(string cn, int dias) {
        CertificateRequest req = new CertificateRequest(cn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(dias));
      }

      // Valid for 20 days, which is below the 30-day minimum that the expected message names.
      X509Certificate2 curto = Gere("CN=EMPRESA FICTICIA LTDA:11222333000181", 20);      // Menos de 30 dias.
      X509Certificate2 outro = Gere("CN=OUTRA FICTICIA:99888777000166", 400);            // Válido, mas de outro CNPJ.
      X509Certificate2 ok = Gere("CN=EMPRESA FICTICIA LTDA:11222333000181", 400);

      Recusa(() => NfceContingencia.ImportarA1(curto.Export(X509ContentType.Pfx, senha), senha, "11222333000181", agora),
             "A1 a vencer em menos de 30 dias", "a vencer em menos de 30 dias");
      Recusa(() => NfceContingencia.ImportarA1(outro.Export(X509ContentType.Pfx, senha), senha, "11222333000181", agora),
             "A1 de outro CNPJ", "de outro CNPJ");
      // Built from RawData, this copy holds only the public part, so its PFX carries no private
      // key.
      Recusa(() => NfceContingencia.ImportarA1(new X509Certificate2(ok.RawData).Export(X509ContentType.Pfx, senha), senha, "11222333000181", agora),
             "A1 sem chave privada", "sem chave privada");
      // Each rejected import must leave the store unchanged, checked by thumbprint.
      Assert(!noRepositorio(curto.Thumbprint) && !noRepositorio(outro.Thumbprint) && !noRepositorio(ok.Thumbprint),
             "A1 recusado não entra no repositório");

      // Certificado pré-existente igual: nada é adicionado e nada é apagado pelo PRINOREN.
      X509Certificate2 antes = new X509Certificate2(ok.RawData);
      // Adds a public-only copy of ok, as another program would, so the import below finds a
      // certificate with the same thumbprint.
      using (X509Store loja = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
        loja.Open(OpenFlags.ReadWrite);
        loja.Add(antes);
      }
      // The finally block removes the planted copy even when an assertion inside fails, so later
      // runs start from a clean store.
      try {
        Recusa(() => NfceContingencia.ImportarA1(ok.Export(X509ContentType.Pfx, senha), senha, "11222333000181", agora),
               "não substitui certificado existente", "já existe");
        // Wrapped to return null so a void call fits Func<object>; RemoverA1 must refuse a
        // certificate that lacks its own import marker.
        Recusa(() => { NfceContingencia.RemoverA1(ok.Thumbprint); return null; }, "não remove certificado de outro programa", "não foi importado pelo PRINOREN");
        using (X509Store loja = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
          loja.Open(OpenFlags.ReadOnly);
          X509Certificate2Collection igual = loja.Certificates.Find(X509FindType.FindByThumbprint, ok.Thumbprint, false);
          // No private key and an empty friendly name prove that ImportarA1 neither replaced nor
          // tagged the existing entry.
          Assert(igual.Count == 1 && !igual[0].HasPrivateKey && igual[0].FriendlyName == "", "certificado pré-existente intocado");
        }
      } finally {
        using (X509Store loja = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
          loja.Open(OpenFlags.ReadWrite);
          loja.Remove(antes);
        }
      }
      Assert(!noRepositorio(ok.Thumbprint), "certificado pré-existente do teste retirado");

      byte[] pfx = ok.Export(X509ContentType.Pfx, senha);
      // Returns the thumbprint of the imported certificate; the assertion below also requires
      // ImportarA1 to overwrite the caller's PFX bytes with zeros.
      string thumb = NfceContingencia.ImportarA1(pfx, senha, "11222333000181", agora);
      // Starts as true and is replaced by one of the two branches below, so the final check after
      // removal really queries the key container.
      Func<bool> temChaveNoWindows = () => true;
      try {
        Assert(thumb == ok.Thumbprint && Array.TrueForAll(pfx, b => b == 0), "importado pelo thumbprint e pfx zerado");
        // Loads the certificate from the store by thumbprint, checking its CNPJ and remaining
        // validity as of agora.
        X509Certificate2 importado = NfceContingencia.CertificadoA1(thumb, "11222333000181", agora);
        Assert(importado.FriendlyName == "PRINOREN NFC-e", "marcador do PRINOREN gravado");

        // A chave fica gravada num container do Windows (CNG ou CSP):
        // a nota e o QR são assinados pelo certificado do repositório.
        RSA chave = importado.GetRSAPrivateKey();
        // The loaded key is either a CNG or a CSP key; the container name and provider are
        // captured now because the certificate is gone by the time the final check runs.
        RSACng cng = chave as RSACng;
        RSACryptoServiceProvider csp = chave as RSACryptoServiceProvider;
        if (cng != null) {
          string nome = cng.Key.KeyName;
          CngProvider prov = cng.Key.Provider;
          temChaveNoWindows = () => CngKey.Exists(nome, prov);
        } else {
          var info = csp.CspKeyContainerInfo;
          // UseExistingKey makes construction fail rather than create a new container, so the
          // closure returns false once the key is deleted.
          CspParameters p = new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName) { Flags = CspProviderFlags.UseExistingKey };
          temChaveNoWindows = () => { try { using (new RSACryptoServiceProvider(p)) { return true; } } catch (CryptographicException) { return false; } };
        }
        Assert(temChaveNoWindows(), "chave gravada no Windows");
        string xml = NfceContingencia.Emitir(PEDIDO, importado, "12345678").OuterXml;
        // emMemoria has a different key, so it must fail against a note signed by the key in the
        // store.
        Assert(NfceContingencia.ConferirAssinatura(xml, importado) && !NfceContingencia.ConferirAssinatura(xml, emMemoria), "nota assinada com o A1 do repositório confere");
        NfceContingencia.Danfe(xml, importado, 80, false, out string qrDoA1);
        Assert(NfceContingencia.ConferirQr(qrDoA1, importado), "QR assinado com o A1 do repositório confere");

        // The certificate was made to last 400 days; 380 days ahead leaves about 20, which is
        // below the 30-day minimum.
        Recusa(() => NfceContingencia.CertificadoA1(thumb, "11222333000181", agora.AddDays(380)),
               "A1 a vencer recusado no uso", "a vencer em menos de 30 dias");
        Recusa(() => NfceContingencia.CertificadoA1(thumb, "99888777000166", agora),
               "A1 de outro CNPJ recusado no uso", "de outro CNPJ");
        // Forty zeros is a well-formed thumbprint that matches nothing in the store.
        Recusa(() => NfceContingencia.CertificadoA1(new string('0', 40), "11222333000181", agora),
               "A1 não encontrado", "não encontrado");

        // The import must mark the key non-exportable, so exporting it to PFX has to throw.
        bool exportou = true;
        try { importado.Export(X509ContentType.Pfx, senha); }
        catch (CryptographicException) { exportou = false; }
        Assert(!exportou, "chave do A1 não exporta (Export Pkcs12 falha)");
      } finally {
        // Runs even when an assertion fails, so the imported test certificate is never left
        // behind.
        NfceContingencia.RemoverA1(thumb);
      }
      // Removal must take both the store entry and the Windows key container.
      Assert(!noRepositorio(thumb) && !temChaveNoWindows(), "A1 de teste removido do repositório, com a chave");
    }
  }

  /// <summary>
  /// xsdDir enables schema validation and saida enables writing artifacts; either one may be null
  /// or empty to skip that step.
  /// </summary>
  internal static void Run(string xsdDir, string saida) {
    // The two assertion names show that remainders 0 and 1 of the check-digit computation both
    // yield digit 0.
    Assert(NfceContingencia.DV("5326121122233300018165002000000001912345678") == 0, "DV resto 0");
    Assert(NfceContingencia.DV("5326121122233300018165002000000005912345678") == 0, "DV resto 1");
    Assert(NfceContingencia.DV(CHAVE.Substring(0, 43)) == 8, "DV vetor");

    // chave signs the test certificate; alheia backs a second certificate with another CNPJ, used
    // for the negative checks.
    using (RSA chave = RSA.Create(2048))
    using (RSA alheia = RSA.Create(2048)) {
      // Autoassinado ICP-Brasil: CN com os 14 dígitos (o XML precisa sair assinado, digest e tudo).
      CertificateRequest req = new CertificateRequest("CN=EMPRESA FICTICIA LTDA:11222333000181", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      // Backdated one day so the certificate is already valid at issue time.
      X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
      X509Certificate2 alheio = new CertificateRequest("CN=OUTRA FICTICIA:99888777000166", alheia, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

      // Passing a fixed cNF, together with the fixed dates in PEDIDO, keeps the key, digest and
      // receipt the same on every run.
      XmlDocument doc = NfceContingencia.Emitir(PEDIDO, cert, "12345678");
      string xml = doc.OuterXml;
      Assert(xml == NfceContingencia.Emitir(PEDIDO, cert, "12345678").OuterXml, "mesma entrada, mesma saída");
      Assert(xml.Contains("Id=\"NFe53261211222333000181650020000000029123456788\"")
             && xml.Contains("<cDV>8</cDV>") && xml.Contains("<tpEmis>9</tpEmis>") && xml.Contains("<mod>65</mod>"), "chave e ide");
      Assert(xml.Contains("<Reference URI=\"#NFe53261211222333000181650020000000029123456788\">")
             && xml.Contains("xmldsig#rsa-sha1") && xml.Contains("xmldsig#sha1") && xml.Contains("REC-xml-c14n-20010315"), "parâmetros da assinatura");
      // The digest can be fixed only because the signed content is fully deterministic; the
      // failure message shows the value actually produced.
      Assert(doc.GetElementsByTagName("DigestValue")[0].InnerText == "NSqWwlTYO4XtRxqwxtyl92xrM8E=",
             "digest fixo, obtido " + doc.GetElementsByTagName("DigestValue")[0].InnerText);
      // Returns the text of the n-th element with that name in the fiscal namespace; with two
      // items, index 2 of vProd and vDesc is the note total block.
      Func<string, int, string> tag = (nome, n) => doc.GetElementsByTagName(nome, "http://www.portalfiscal.inf.br/nfe")[n].InnerText;
      Assert(tag("vProd", 0) == "20.00" && tag("vDesc", 0) == "2.00" && tag("vProd", 1) == "20.00" && tag("vDesc", 1) == "2.00", "itens = memória");
      Assert(tag("vProd", 2) == "40.00" && tag("vDesc", 2) == "4.00" && tag("vNF", 0) == "36.00", "totais = memória");
      Assert(tag("CSOSN", 0) == "102" && tag("CSOSN", 1) == "500" && xml.Contains("<PISOutr><CST>49</CST>")
             && xml.Contains("<COFINSNT><CST>07</CST>"), "tributação = memória");

      // PEDIDO has no consumer, so the QR parameters after the total are empty.
      string qr = tag("qrCode", 0);
      Assert(qr.StartsWith("https://www.fazenda.df.gov.br/nfce/qrcode?p=53261211222333000181650020000000029123456788|3|2|05|36.00|||"), "QR v3 sem consumidor");
      Assert(NfceContingencia.ConferirQr(qr, cert), "QR confere");
      // Changing one value in the QR must invalidate its signature.
      Assert(!NfceContingencia.ConferirQr(qr.Replace("|36.00|", "|36.01|"), cert), "QR alterado falha");
      Assert(!NfceContingencia.ConferirQr(qr, alheio), "QR com outro certificado falha");
      Assert(NfceContingencia.ConferirAssinatura(xml, cert), "assinatura confere");
      Assert(!NfceContingencia.ConferirAssinatura(xml.Replace("<vNF>36.00</vNF>", "<vNF>3.60</vNF>"), cert), "XML alterado falha");
      Assert(!NfceContingencia.ConferirAssinatura(xml, alheio), "outro certificado falha");

      // Com CPF: a chave do cNF muda e o DV continua válido.
      string comCpf = PEDIDO.Replace("\"calculo\":", "\"consumidor\":{\"cpf\":\"12345678909\"},\"calculo\":");
      // A null cNF makes Emitir choose one itself; the asserts below check that it differs from
      // the note number and still gives a valid check digit.
      XmlDocument docCpf = NfceContingencia.Emitir(comCpf, cert, null);
      string qrCpf = docCpf.GetElementsByTagName("qrCode")[0].InnerText;
      Assert(qrCpf.Contains("|36.00|2|12345678909|") && docCpf.OuterXml.Contains("<CPF>12345678909</CPF>"), "QR v3 com CPF");
      // FirstChild is the signed info element; Substring(3) drops the three-letter prefix of the
      // Id to leave the 44-digit key.
      string chaveCpf = docCpf.DocumentElement.FirstChild.Attributes["Id"].Value.Substring(3);
      // Compares the digit at position 43 with DV over the first 43 digits; subtracting '0' turns
      // the char into its numeric value.
      Assert(chaveCpf.Length == 44 && chaveCpf.Substring(35, 8) != "00000002"
             && NfceContingencia.DV(chaveCpf.Substring(0, 43)) == chaveCpf[43] - '0', "cNF aleatório e DV");
      Assert(NfceContingencia.ConferirAssinatura(docCpf.OuterXml, cert), "assinatura com CPF");

      Recusa(() => NfceContingencia.Emitir(PEDIDO, alheio, null), "certificado de outro CNPJ");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"tpAmb\":\"2\"", "\"tpAmb\":\"1\""), cert, null), "produção recusada");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"serie\":\"2\"", "\"serie\":\"890\""), cert, null), "série avulsa");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"indicadorPresenca\":\"1\"", "\"indicadorPresenca\":\"4\""), cert, null), "delivery fora da etapa 1");
      // 4000 minus 400 is 3600, so a final total of 3500 disagrees with the totals computed from
      // the order.
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"final\":3600", "\"final\":3500"), cert, null), "total diverge da memória");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("Sem conexao com a internet na loja (teste ficticio)", "curta"), cert, null), "justificativa curta");
      // 00000002 equals the nNF of 2 padded to eight digits, which the rule forbids as cNF.
      Recusa(() => NfceContingencia.Emitir(PEDIDO, cert, "00000002"), "cNF igual ao nNF");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"desconto\":400", "\"desconto\":300"), cert, null), "desconto diverge da memória");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"frete\":0", "\"frete\":100"), cert, null), "frete diverge da memória");
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"acrescimo\":0", "\"acrescimo\":100"), cert, null), "acréscimo diverge da memória");

      // Troco em dinheiro: o pago pode passar do total e o que sobra sai do caixa.
      XmlDocument trocado = NfceContingencia.Emitir(PEDIDO.Replace("\"valor\":20,", "\"valor\":25,"), cert, "12345678");
      // Cash of 25 plus card of 16 is 41 against a total of 36, so 5.00 must appear as change
      // after the payment details.
      Assert(trocado.OuterXml.Contains("<vPag>25.00</vPag>") && trocado.OuterXml.Contains("</detPag><vTroco>5.00</vTroco></pag>"), "troco em dinheiro");
      // The same overpayment with type 17 instead of 01 must be rejected, because change is
      // allowed only with cash in the payments.
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("{\"tipo\":\"01\",\"valor\":20,", "{\"tipo\":\"17\",\"valor\":25,"), cert, null), "troco sem dinheiro");
      // 19 plus 16 is 35, one real short of 36.
      Recusa(() => NfceContingencia.Emitir(PEDIDO.Replace("\"valor\":20,", "\"valor\":19,"), cert, null), "pagamento menor que o total");

      // CNPJ do certificado: o OID ICP-Brasil na SAN vale antes do CN; CNPJ só como trecho do Subject é recusado.
      Func<string, string, X509Certificate2> certComSan = (cn, cnpjSan) => {
        // Builds a certificate on the same key with an optional subject alternative name; for a
        // 14-digit CNPJ the two length bytes become 16 and 14, the name is 25 bytes long, and the
        // outer header bytes are 27 and 25.
        CertificateRequest q = new CertificateRequest(cn, chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (cnpjSan != null) {
          byte[] raw = System.Text.Encoding.ASCII.GetBytes(cnpjSan);
          byte[] nomeOtherName = new byte[] { 0x06, 0x05, 0x60, 0x4C, 0x01, 0x03, 0x03, 0xA0, 0x00, 0x04, 0x00 };
          nomeOtherName[8] = (byte)(raw.Length + 2);
          nomeOtherName[10] = (byte)raw.Length;
          byte[] otherName = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(nomeOtherName, raw));
          byte[] san = new byte[] { 0x30, (byte)(otherName.Length + 2), 0xA0, (byte)otherName.Length };
          q.CertificateExtensions.Add(new X509Extension("2.5.29.17", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(san, otherName)), false));
        }
        return q.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
      };
      Assert(NfceContingencia.CnpjDoCertificado(certComSan("CN=EMPRESA FICTICIA LTDA", "11222333000181")) == "11222333000181", "CNPJ pelo OID ICP-Brasil");
      NfceContingencia.Emitir(PEDIDO, certComSan("CN=EMPRESA FICTICIA LTDA", "11222333000181"), "12345678");
      // No alternative name, and the CN holds a CNPJ that shares the first eight digits with the
      // emitter; the call must be accepted.
      NfceContingencia.Emitir(PEDIDO, certComSan("CN=EMPRESA FICTICIA LTDA:11222333000262", null), "12345678");
      Recusa(() => NfceContingencia.Emitir(PEDIDO, certComSan("CN=FICTICIA 11222333000181 LTDA", null), null), "CNPJ só como trecho do Subject");
      // The alternative name carries another CNPJ, so emission must be refused even though the CN
      // matches.
      Recusa(() => NfceContingencia.Emitir(PEDIDO, certComSan("CN=EMPRESA FICTICIA LTDA:11222333000181", "99888777000166"), null), "OID de outro CNPJ prevalece sobre o CN");

      // DANFE da nota em contingência, comparado com o vetor fixo.
      Assert("CONTINGÊNCIA".Length == 12, "fonte lido como UTF-8 pelo csc");
      string danfe = NfceContingencia.Danfe(xml, cert, 80, false, out string qrDoDanfe);
      Assert(danfe == DANFE, "DANFE vetor fixo, obtido:\n" + danfe);
      Assert(qrDoDanfe == qr, "QR do DANFE = QR do XML");
      // The contingency notice must appear exactly twice, and no protocol line may appear, since
      // the note is not yet authorized.
      Assert(System.Text.RegularExpressions.Regex.Matches(danfe, "EMITIDA EM CONTINGÊNCIA\n *Pendente de autorização\n").Count == 2
             && !danfe.Contains("Protocolo"), "contingência nas divisões I e VII, sem protocolo");

      // Impressão: o texto sai pelo mesmo Ticket das comandas, seguido do QR.
      byte[] bytes = NfceContingencia.DanfeBytes(xml, cert, 80, false);
      // Expected text bytes come from Agent.Ticket with the same receipt text and the same width
      // of 80.
      byte[] ticket = Agent.Ticket(danfe, 80, null, 1);
      byte[] guarda = new byte[] { 0x1D, 0x28, 0x6B, 0, 0, 0x31, 0x50, 0x30 };
      // Two-byte little-endian length of the QR data plus 3; a 300-character QR gives 303, which
      // is stored as 47 and 1.
      guarda[3] = (byte)((qr.Length + 3) % 256); guarda[4] = (byte)((qr.Length + 3) / 256);
      // Linear search for the first offset where the QR-data header appears; First throws if it is
      // missing, which fails the test.
      int i = System.Linq.Enumerable.First(System.Linq.Enumerable.Range(0, bytes.Length - guarda.Length), p => System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(bytes, p), guarda.Length), guarda));
      // Reads back exactly qr.Length bytes after the header; this matches the character count only
      // because the QR text is ASCII.
      string qrLido = System.Text.Encoding.UTF8.GetString(bytes, i + guarda.Length, qr.Length);
      Assert(qrLido == qr && NfceContingencia.ConferirQr(qrLido, cert), "QR impresso = QR do XML e assinatura confere");
      // The printer bytes must repeat the ticket bytes except its last six, and the second half
      // confirms that those six are the fixed tail given here.
      Assert(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(bytes, ticket.Length - 6), System.Linq.Enumerable.Take(ticket, ticket.Length - 6))
             && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Skip(ticket, ticket.Length - 6), new byte[] { 10, 10, 10, 0x1D, 0x56, 0 }),
             "texto pelo mesmo Ticket das comandas, sem as 3 linhas em branco antes do QR");
      // The bytes between the end of the reused ticket text and the QR-data header must equal this
      // fixed sequence exactly.
      Assert(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(bytes, ticket.Length - 6), i - ticket.Length + 6),
                                                  new byte[] { 0x1B, 0x61, 1, 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 4, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 }),
             "QR centralizado, modelo 2, módulo 4, nível M");
      // Everything after the QR data must be exactly this fixed tail, with nothing left over.
      Assert(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Skip(bytes, i + guarda.Length + qr.Length),
                                                  new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30, 10, 10, 10, 0x1B, 0x61, 0, 0x1D, 0x56, 0 }),
             "imprime o QR e corta");

      // A via do estabelecimento e a nota com CPF saem pelo mesmo DANFE.
      string viaTeste = NfceContingencia.Danfe(docCpf.OuterXml, cert, 80, true, out _);
      // Passing true selects the establishment copy; with a CPF the consumer line replaces the
      // not-identified line.
      Assert(viaTeste.Contains("CONSUMIDOR CPF: 123.456.789-09") && viaTeste.Contains(" Via do Estabelecimento\n")
             && !viaTeste.Contains("NÃO IDENTIFICADO"), "consumidor e 2ª via");
      string trocoDanfe = NfceContingencia.Danfe(trocado.OuterXml, cert, 80, false, out _);
      // Change is printed after the payment lines, with the values right-aligned by spaces.
      Assert(System.Text.RegularExpressions.Regex.IsMatch(trocoDanfe, "Dinheiro +25,00\nCartão de Crédito +16,00\nTroco R\\$ +5,00\n"),
             "troco no DANFE");
      // Each call changes the XML after signing or uses the wrong certificate; Danfe must check
      // type of issue, signature and QR before printing.
      Recusa(() => NfceContingencia.Danfe(xml.Replace("<tpEmis>9</tpEmis>", "<tpEmis>1</tpEmis>"), cert, 80, false, out _), "DANFE só de contingência");
      Recusa(() => NfceContingencia.Danfe(System.Text.RegularExpressions.Regex.Replace(xml, "<Signature .*</Signature>", ""), cert, 80, false, out _), "DANFE só de XML assinado");
      Recusa(() => NfceContingencia.Danfe(xml.Replace("<vNF>36.00</vNF>", "<vNF>3.60</vNF>"), cert, 80, false, out _), "DANFE recusa XML alterado depois da assinatura");
      Recusa(() => NfceContingencia.Danfe(xml, alheio, 80, false, out _), "DANFE recusa assinatura de outro certificado");
      Recusa(() => NfceContingencia.Danfe(xml.Replace("|36.00|||", "|36.01|||"), cert, 80, false, out _), "DANFE recusa QR alterado");

      // cert is passed so A1 can show that the note signed with the key in the store does not
      // verify with this in-memory certificate.
      if (Environment.GetEnvironmentVariable("PRINOREN_TESTE_A1") == "1") A1(cert);
      else Console.WriteLine("A1: pulado (PRINOREN_TESTE_A1 não definida).");

      // Validação pelo XSD oficial (nfe_v4.00.xsd), quando a pasta é informada.
      if (!string.IsNullOrEmpty(xsdDir)) {
        // Loads only the top-level schema file; its includes are resolved relative to xsdDir.
        System.Xml.Schema.XmlSchemaSet set = new System.Xml.Schema.XmlSchemaSet();
        set.Add(null, Path.Combine(xsdDir, "nfe_v4.00.xsd"));
        Func<string, string> valida = x => {
          XmlDocument d = new XmlDocument();
          d.LoadXml(x);
          d.Schemas = set;
          string erro = null;
          // Only the first validation message is kept; null means the document is valid.
          d.Validate((s, e) => erro = erro ?? e.Message);
          return erro;
        };
        foreach (string x in new[] { xml, docCpf.OuterXml, trocado.OuterXml }) {
          string erro = valida(x);
          Assert(erro == null, "XSD: " + erro);
        }
        // Negative control, so a schema set that accepts everything cannot pass silently.
        Assert(valida(xml.Replace("<tpEmis>9</tpEmis>", "<tpEmis>X</tpEmis>")) != null, "XSD recusa XML inválido");
      }

      if (!string.IsNullOrEmpty(saida)) {
        // Writes the signed XML, the public certificate and the printer bytes, so the output can
        // be checked outside this test.
        File.WriteAllText(Path.Combine(saida, "nfce-teste.xml"), xml);
        File.WriteAllBytes(Path.Combine(saida, "cert-teste.cer"), cert.Export(X509ContentType.Cert));
        File.WriteAllBytes(Path.Combine(saida, "danfe-teste.bin"), bytes);
      }
    }
  }
}
}
