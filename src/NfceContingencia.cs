/*
 * Builds a homologation NFC-e model 65 in offline contingency (tpEmis 9) from an order JSON, signs
 * its infNFe and a QR payload with the emitter's A1 RSA key, and later turns the signed XML back
 * into receipt text and printer bytes. Emitir validates the JSON, derives the 44-character access
 * key with DV, builds the XML in layout order, cross-checks totals and payments, and signs last.
 * Danfe and DanfeBytes print only XML that passes the same key, signature and QR checks against
 * the same certificate. The A1 certificate lives in the current user's personal store: ImportarA1
 * adds it tagged with MARCA, CertificadoA1 fetches and revalidates it by thumbprint, and RemoverA1
 * deletes only tagged copies together with their private keys. DoEmitente is shared by every path
 * and ties the certificate to the emitter by the first eight CNPJ characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

namespace RalteNix
{
    // NFC-e modelo 65 em contingência offline, com A1, sem emissor/SEFAZ.
    // Campos fiscais do JSON entram convertidos em string canônica.
    internal static class NfceContingencia
    {
        /// <summary>
        /// Namespace of every element created by E and of the prefix n bound in Danfe's XPath
        /// queries; elements outside it are invisible to those queries.
        /// </summary>
        private const string NS = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// Fixed text written as the consumer's xNome whenever a CPF is given, in place of any name
        /// from the JSON.
        /// </summary>
        private const string HOMOLOGACAO = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
        /// <summary>
        /// Friendly name stamped on certificates imported by ImportarA1; RemoverA1 refuses to touch
        /// any match not carrying exactly this value.
        /// </summary>
        private const string MARCA = "PRINOREN NFC-e";
        /// <summary>
        /// Invariant culture for every parse and format of fiscal values, so the decimal separator
        /// is always '.' whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Native lookup of a certificate context property; ApagarChave calls it twice, first with
        /// a null buffer to learn the size, then to fill the buffer.
        /// </summary>
        [DllImport("crypt32.dll")]
        private static extern bool CertGetCertificateContextProperty(
            IntPtr contexto, int propriedade, IntPtr dados, ref int tamanho);

        // ---------- XML de contingência e assinatura ----------
        private static readonly Dictionary<string, string> CUF = ("RO11 AC12 AM13 RR14 PA15 AP16 TO17 " +
            "MA21 PI22 CE23 RN24 PB25 PE26 AL27 SE28 BA29 MG31 ES32 RJ33 SP35 " +
            "PR41 SC42 RS43 MS50 MT51 GO52 DF53").Split(' ').ToDictionary(
                x => x.Substring(0, 2), x => x.Substring(2));
        /// <summary>
        /// pt-BR culture used only for amounts printed on the receipt, giving '.' for thousands and
        /// ',' for decimals.
        /// </summary>
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");
        /// <summary>
        /// Maps the two-digit tPag code to the name printed on the receipt; each entry is split
        /// after its second character.
        /// </summary>
        private static readonly Dictionary<string, string> TPAG = ("01Dinheiro|02Cheque|" +
            "03Cartão de Crédito|04Cartão de Débito|05Crédito Loja|10Vale Alimentação|" +
            "11Vale Refeição|12Vale Presente|13Vale Combustível|15Boleto Bancário|" +
            "16Depósito Bancário|17PIX|18Transferência|19Programa de Fidelidade|20PIX").Split('|')
            .ToDictionary(x => x.Substring(0, 2), x => x.Substring(2));
        /// <summary>
        /// Modulus 11 check digit: weights 2 to 9 run from the rightmost character leftward,
        /// restarting at 2 after 9, and remainders 0 and 1 give 0. Trace for "123": 3*2 + 2*3 + 1*4
        /// = 16, 16 % 11 = 5, result 11 - 5 = 6. Letters are weighted by their char offset from
        /// '0'.
        /// </summary>
        internal static int DV(string chave43)
        {
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }

        /// <summary>
        /// Draws eight random digits from a cryptographic generator and retries until they differ
        /// from nNF padded to eight digits, the same rule Emitir enforces on a caller-supplied cNF.
        /// </summary>
        private static string CnfAleatorio(long nNF)
        {
            using (var rng = new RNGCryptoServiceProvider())
                while (true)
                {
                    var b = new byte[4];
                    rng.GetBytes(b);
                    // Four random bytes reduced modulo 100000000 and zero-padded, so the result
                    // always has exactly eight digits.
                    string c = (BitConverter.ToUInt32(b, 0) % 100000000).ToString("D8");
                    if (c != nNF.ToString("D8")) return c;
                }
        }

        /// <summary>
        /// Casts a deserialized JSON value to an object map; null, arrays and scalars all raise an
        /// ArgumentException naming the group.
        /// </summary>
        private static Dictionary<string, object> Obj(object o, string nome)
        {
            var d = o as Dictionary<string, object>;
            if (d == null) throw new ArgumentException("Falta o grupo " + nome + ".");
            return d;
        }

        /// <summary>
        /// Missing keys and JSON null both read as "", which makes optional fields empty; other
        /// values become invariant strings and are trimmed, so a JSON number 12.5 reads as "12.5".
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null
                ? Convert.ToString(v, Inv).Trim() : "";
        }

        /// <summary>
        /// Wrapping the pattern in ^(?:...)$ forces a whole-value match and keeps alternations like
        /// "0[4-9]|49|99" anchored at both ends; a missing field is "" and fails unless the pattern
        /// accepts empty.
        /// </summary>
        private static string Req(Dictionary<string, object> d, string k, string padrao)
        {
            string v = S(d, k);
            if (!Regex.IsMatch(v, "^(?:" + padrao + ")$"))
                throw new ArgumentException("Campo inválido: " + k + ".");
            return v;
        }

        // Conversão fixa em cultura invariante.
        private static decimal Dec(string v)
        {
            // An empty string counts as zero, so absent optional amounts add nothing; any other
            // text must parse in invariant culture or a FormatException escapes.
            return string.IsNullOrEmpty(v) ? 0m
                : decimal.Parse(v, NumberStyles.Number, Inv);
        }

        /// <summary>
        /// Two decimals with '.' as separator, e.g. 9.5 becomes "9.50".
        /// </summary>
        private static string F2(decimal v) { return v.ToString("0.00", Inv); }

        /// <summary>
        /// Creates an element in NS, appends it as the last child of pai and returns it so calls
        /// can nest; a null valor leaves the element without text.
        /// </summary>
        private static XmlElement E(XmlElement pai, string nome, string valor = null)
        {
            var e = pai.OwnerDocument.CreateElement(nome, NS);
            if (valor != null) e.InnerText = valor;
            pai.AppendChild(e);
            return e;
        }

        // Emitente, configuração, nota e cálculo vêm do JSON do pedido; consumidor é opcional.
        internal static XmlDocument Emitir(
            string pedidoJson, X509Certificate2 cert, string cNF = null)
        {
            // The four required groups are read through the dictionary indexer, so a missing key
            // throws KeyNotFoundException before Obj can report it; consumidor is read with
            // TryGetValue and may be absent.
            var raiz = Obj(new JavaScriptSerializer().DeserializeObject(pedidoJson), "raiz");
            var emit = Obj(raiz["emitente"], "emitente");
            var config = Obj(raiz["configuracao"], "configuracao");
            var nota = Obj(raiz["nota"], "nota");
            var calc = Obj(raiz["calculo"], "calculo");
            object consumidor;
            raiz.TryGetValue("consumidor", out consumidor);
            // Only tpAmb 2 is accepted, matching the tpAmb written into ide and the homologation
            // texts placed in the item and consumer names.
            Req(config, "tpAmb", "2");
            // The CNPJ may hold uppercase letters in its first twelve positions but must end in
            // two digits; it fills fourteen characters of the access key.
            string cnpj = Req(emit, "cnpj", "[0-9A-Z]{12}[0-9]{2}");
            string uf = Req(emit, "uf", "[A-Z]{2}");
            if (!CUF.ContainsKey(uf)) throw new ArgumentException("UF inválida.");
            string serie = Req(config, "serie", "[0-9]{1,3}");
            // The regex admits up to 999 and this narrows it to 0..889; the series is zero-padded
            // to three digits in the key but written unpadded in ide.
            if (int.Parse(serie) > 889) throw new ArgumentException(
                "Série fora da faixa 0 a 889.");
            long numero = long.Parse(Req(nota, "numero", "[1-9][0-9]{0,8}"));
            string dhEmi = Req(nota, "dhEmi",
                "[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}[-+][0-9]{2}:[0-9]{2}");
            string dhCont = Req(nota, "dhCont",
                "[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}[-+][0-9]{2}:[0-9]{2}");
            // The regexes only check shape; ParseExact also rejects impossible values such as
            // month 13 or hour 25, and its result is discarded.
            DateTimeOffset.ParseExact(dhEmi, "yyyy-MM-ddTHH:mm:sszzz", Inv);
            DateTimeOffset.ParseExact(dhCont, "yyyy-MM-ddTHH:mm:sszzz", Inv);
            string xJust = S(nota, "xJust");
            if (xJust.Length < 15 || xJust.Length > 256)
                throw new ArgumentException(
                    "Justificativa da contingência deve ter de 15 a 256 caracteres.");
            if (S(calc, "versao") != "2")
                throw new ArgumentException("Versão da memória de cálculo não suportada.");
            // The presence indicator must be 1, intermediacao may be absent or null, and subsidio
            // must be absent altogether; a subsidio key holding null is still rejected.
            if (S(calc, "indicadorPresenca") != "1" ||
                (calc.ContainsKey("intermediacao") && calc["intermediacao"] != null) ||
                calc.ContainsKey("subsidio"))
                throw new ArgumentException(
                    "Só venda presencial sem intermediador nem subsídio no emissor local (etapa 1).");
            // Checked before any key or XML is built, so a mismatched certificate never yields a
            // document.
            if (!DoEmitente(cert, cnpj))
                throw new ArgumentException("Certificado não é do CNPJ do emitente.");
            // A supplied cNF goes through the same rules as a generated one: eight digits and not
            // equal to the padded invoice number.
            cNF = cNF ?? CnfAleatorio(numero);
            if (!Regex.IsMatch(cNF, "^[0-9]{8}$") || cNF == numero.ToString("D8"))
                throw new ArgumentException("cNF inválido.");
            // Key without check digit, 43 characters: cUF (2), dhEmi positions 2-3 and 5-6 (4),
            // CNPJ (14), model 65 (2), series (3), number (9), tpEmis 9 (1), cNF (8). With DV it
            // reaches 44, and Id "NFe" plus key has the 47 characters Danfe requires.
            string semDV = CUF[uf] + dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) +
                cnpj + "65" + int.Parse(serie).ToString("D3") + numero.ToString("D9") +
                "9" + cNF;
            string chave = semDV + DV(semDV);

            var doc = new XmlDocument();
            var nfe = doc.CreateElement("NFe", NS);
            doc.AppendChild(nfe);
            var infNFe = E(nfe, "infNFe", null);
            infNFe.SetAttribute("versao", "4.00");
            infNFe.SetAttribute("Id", "NFe" + chave);
            var ide = E(infNFe, "ide", null);
            E(ide, "cUF", CUF[uf]);
            E(ide, "cNF", cNF);
            E(ide, "natOp", "VENDA");
            E(ide, "mod", "65");
            E(ide, "serie", int.Parse(serie).ToString(Inv));
            E(ide, "nNF", numero.ToString(Inv));
            E(ide, "dhEmi", dhEmi);
            E(ide, "tpNF", "1");
            E(ide, "idDest", "1");
            // The seven-digit municipality code is validated here; the cMun written below reads
            // the same field with S and relies on this check.
            E(ide, "cMunFG", Req(emit, "codigoMunicipio", "[0-9]{7}"));
            E(ide, "tpImp", "4");
            E(ide, "tpEmis", "9");
            // cDV repeats the last character of the key, at index 43.
            E(ide, "cDV", chave.Substring(43));
            E(ide, "tpAmb", "2");
            E(ide, "finNFe", "1");
            E(ide, "indFinal", "1");
            E(ide, "indPres", "1");
            E(ide, "procEmi", "0");
            E(ide, "verProc", "PRINOREN-1042");
            E(ide, "dhCont", dhCont);
            E(ide, "xJust", xJust);

            var em = E(infNFe, "emit", null);
            E(em, "CNPJ", cnpj);
            E(em, "xNome", Req(emit, "razaoSocial", ".{2,60}"));
            var ender = E(em, "enderEmit", null);
            E(ender, "xLgr", Req(emit, "logradouro", ".{2,60}"));
            E(ender, "nro", Req(emit, "numero", ".{1,60}"));
            E(ender, "xBairro", Req(emit, "bairro", ".{2,60}"));
            E(ender, "cMun", S(emit, "codigoMunicipio"));
            E(ender, "xMun", Req(emit, "municipio", ".{2,60}"));
            E(ender, "UF", uf);
            E(ender, "CEP", Req(emit, "cep", "[0-9]{8}"));
            E(ender, "cPais", "1058");
            E(ender, "xPais", "BRASIL");
            E(em, "IE", Req(emit, "inscricaoEstadual", "[0-9]{2,14}"));
            E(em, "CRT", Req(emit, "crt", "[1-4]"));

            // Cliente e respaldo só existem se informados; sem consumidor, fica CONSUMIDOR NÃO IDENTIFICADO.
            string tpRespaldo = "", protRespaldo = "";
            // A consumidor that is not an object or has an empty cpf produces no dest group;
            // tpRespaldo and protRespaldo stay empty and the QR payload ends with two empty
            // fields.
            var dest = consumidor as Dictionary<string, object>;
            if (dest != null && S(dest, "cpf") != "")
            {
                // The CPF also becomes protRespaldo with tpRespaldo 2, so the consumer identity is
                // covered by the QR signature.
                protRespaldo = Req(dest, "cpf", "[0-9]{11}");
                tpRespaldo = "2";
                var cons = E(infNFe, "dest", null);
                E(cons, "CPF", protRespaldo);
                E(cons, "xNome", HOMOLOGACAO);
                E(cons, "indIEDest", "9");
            }

            // Itens; os totais são conferidos com a memória de cálculo.
            var itens = calc["itens"] as object[] ?? new object[0];
            // A missing itens key throws from the indexer; a non-array becomes empty and is
            // rejected here, as are lists over 990 items.
            if (itens.Length == 0 || itens.Length > 990)
                throw new ArgumentException("Itens inválidos.");
            decimal totalProd = 0, totalDesc = 0, totalFrete = 0, totalOutro = 0;
            decimal totalBc = 0, totalIcms = 0;
            for (int i = 0; i < itens.Length; i++)
            {
                var it = Obj(itens[i], "item");
                var det = E(infNFe, "det", null);
                det.SetAttribute("nItem", (i + 1).ToString(Inv));
                var prod = E(det, "prod", null);
                // Quantity allows up to four decimals; qFmt drops trailing zeros, so 2.500 becomes
                // "2.5", and feeds both qCom and qTrib.
                decimal qtd = Dec(Req(it, "quantidade", "[0-9]{1,11}(\\.[0-9]{1,4})?"));
                decimal vBruto = Dec(Req(it, "valorTotal", "[0-9]{1,13}\\.[0-9]{2}"));
                string qFmt = qtd.ToString("0.####", Inv);
                // The unit value is written as the validated text, never reparsed, so vUnCom and
                // vUnTrib keep the caller's digits.
                string vUnitFmt = Req(it, "valorUnitario", "[0-9]{1,11}(\\.[0-9]{1,10})?");
                E(prod, "cProd", Req(it, "codigoProduto", ".{1,60}"));
                E(prod, "cEAN", "SEM GTIN");
                // The first item's description is always the homologation text, so nomeProduto of
                // item 0 is neither read nor validated.
                E(prod, "xProd", i == 0
                    ? "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                    : Req(it, "nomeProduto", ".{1,120}"));
                E(prod, "NCM", Req(it, "ncmProduto", "[0-9]{8}"));
                string cest = S(it, "cest");
                if (cest != "") E(prod, "CEST", Req(it, "cest", "[0-9]{7}"));
                E(prod, "CFOP", Req(it, "cfop", "5[0-9]{3}"));
                E(prod, "uCom", Req(it, "unidadeMedidaProduto", ".{1,6}"));
                E(prod, "qCom", qFmt);
                E(prod, "vUnCom", vUnitFmt);
                E(prod, "vProd", F2(vBruto));
                E(prod, "cEANTrib", "SEM GTIN");
                E(prod, "uTrib", Req(it, "unidadeTributavel", ".{1,6}"));
                E(prod, "qTrib", qFmt);
                E(prod, "vUnTrib", vUnitFmt);
                // These optional amounts have no pattern, only Dec's parse, and are written only
                // when positive.
                decimal vFrete = Dec(S(it, "frete"));
                decimal vDesc = Dec(S(it, "desconto"));
                decimal vOutro = Dec(S(it, "outro"));
                if (vFrete > 0) E(prod, "vFrete", F2(vFrete));
                if (vDesc > 0) E(prod, "vDesc", F2(vDesc));
                if (vOutro > 0) E(prod, "vOutro", F2(vOutro));
                E(prod, "indTot", "1");
                // Running totals in currency units feed ICMSTot and the comparison with the
                // calculation memory.
                totalProd += vBruto;
                totalDesc += vDesc;
                totalFrete += vFrete;
                totalOutro += vOutro;

                var imposto = E(det, "imposto", null);
                var icms = E(imposto, "ICMS", null);
                string orig = Req(it, "origemProduto", "[0-8]");
                string csosn = S(it, "icmsCsosn");
                string cst = S(it, "icmsCst");
                // CSOSN wins over CST: if icmsCsosn is 500 or one of 102, 103, 300, 400 the CST is
                // ignored; otherwise CST 00, 40 or 41 is required and anything else aborts the
                // note.
                if (csosn == "500")
                {
                    var g = E(icms, "ICMSSN500", null);
                    E(g, "orig", orig);
                    E(g, "CSOSN", csosn);
                }
                else if (new[] { "102", "103", "300", "400" }.Contains(csosn))
                {
                    var g = E(icms, "ICMSSN102", null);
                    E(g, "orig", orig);
                    E(g, "CSOSN", csosn);
                }
                else if (cst == "00")
                {
                    // Only CST 00 carries a base and tax value, and only these add to vBC and
                    // vICMS in the totals; every other group contributes zero.
                    decimal vBc = Dec(Req(it, "icmsBc", "[0-9]{1,13}\\.[0-9]{2}"));
                    decimal vIcms = Dec(Req(it, "icmsValor", "[0-9]{1,13}\\.[0-9]{2}"));
                    var g = E(icms, "ICMS00", null);
                    E(g, "orig", orig);
                    E(g, "CST", cst);
                    E(g, "modBC", "3");
                    E(g, "vBC", F2(vBc));
                    E(g, "pICMS",
                        F2(Dec(Req(it, "icmsAliquota", "[0-9]{1,3}(\\.[0-9]{1,4})?"))));
                    E(g, "vICMS", F2(vIcms));
                    totalBc += vBc;
                    totalIcms += vIcms;
                }
                else if (cst == "40" || cst == "41")
                {
                    var g = E(icms, "ICMS40", null);
                    E(g, "orig", orig);
                    E(g, "CST", cst);
                }
                else throw new ArgumentException("ICMS do item não suportado.");
                // PIS/COFINS: CST 04 a 09 vão no grupo NT; 49 e 99 no grupo Outr zerado.
                foreach (string trib in new[] { "PIS", "COFINS" })
                {
                    // Fields are pisCst and cofinsCst; codes 04 to 09 go to the NT group with only
                    // CST, while 49 and 99 go to the Outr group with base, rate and value fixed at
                    // zero, so vPIS and vCOFINS totals stay 0.00.
                    string cstP = Req(it, trib.ToLowerInvariant() + "Cst",
                        "0[4-9]|49|99");
                    var g = E(imposto, trib, null);
                    if (cstP.StartsWith("0"))
                        E(E(g, trib + "NT", null), "CST", cstP);
                    else
                    {
                        var o = E(g, trib + "Outr", null);
                        E(o, "CST", cstP);
                        E(o, "vBC", "0.00");
                        E(o, "p" + trib, "0.00");
                        E(o, "v" + trib, "0.00");
                    }
                }
            }
            // Worked case: products 10.00, discount 1.00, freight 0.50 and no other charge give
            // 9.50, so calc.final must be 950 and calc.produtos 1000; the memory holds cents and
            // all five comparisons must match exactly.
            decimal totalFinal = totalProd - totalDesc + totalFrete + totalOutro;
            if (totalFinal * 100 != Dec(S(calc, "final")) || totalProd * 100 != Dec(S(calc, "produtos")) ||
                totalDesc * 100 != Dec(S(calc, "desconto")) ||
                totalFrete * 100 != Dec(S(calc, "frete")) ||
                totalOutro * 100 != Dec(S(calc, "acrescimo")))
                throw new ArgumentException(
                    "Total, desconto, frete ou acréscimo diverge da memória de cálculo.");

            // campos alternates name and value, written in this order by the loop below; the
            // fields never computed here are fixed at 0.00.
            var total = E(E(infNFe, "total", null), "ICMSTot", null);
            string[] campos = new[]
            {
                "vBC", F2(totalBc), "vICMS", F2(totalIcms), "vICMSDeson", "0.00",
                "vFCP", "0.00", "vBCST", "0.00", "vST", "0.00", "vFCPST", "0.00",
                "vFCPSTRet", "0.00", "vProd", F2(totalProd), "vFrete", F2(totalFrete),
                "vSeg", "0.00", "vDesc", F2(totalDesc), "vII", "0.00", "vIPI", "0.00",
                "vIPIDevol", "0.00", "vPIS", "0.00", "vCOFINS", "0.00", "vOutro", F2(totalOutro)
            };
            for (int j = 0; j < campos.Length; j += 2) E(total, campos[j], campos[j + 1]);
            E(total, "vNF", F2(totalFinal));

            E(E(infNFe, "transp", null), "modFrete", "9");
            var pag = E(infNFe, "pag", null);
            decimal pagoTotal = 0, recebido = 0;
            // A missing pagamentos key throws from the indexer; a non-array means no payments,
            // which then fails the change check unless the total is zero.
            var pags = calc["pagamentos"] as object[] ?? new object[0];
            for (int i = 0; i < pags.Length; i++)
            {
                var p = Obj(pags[i], "pagamento");
                // Payment values have no pattern; only tipo and indicadorPagamento are validated.
                decimal vPag = Dec(S(p, "valor"));
                pagoTotal += vPag;
                string tPag = Req(p, "tipo", "0[1-9]|1[0-9]|20");
                // Only tipo 01 counts as money received that can produce change.
                if (tPag == "01") recebido += vPag;
                var pe = E(pag, "detPag", null);
                E(pe, "indPag", Req(p, "indicadorPagamento", "[01]"));
                E(pe, "tPag", tPag);
                E(pe, "vPag", F2(vPag));
                if (S(p, "tipoIntegracao") != "")
                    E(E(pe, "card", null), "tpIntegra",
                        Req(p, "tipoIntegracao", "[12]"));
            }
            // Example: total 9.50 paid with 10.00 of tipo 01 gives change 0.50, allowed; the same
            // total paid only with 20.00 of tipo 03 gives 10.50 of change against 0 received and
            // is rejected; underpayment makes troco negative and is rejected too.
            decimal troco = pagoTotal - totalFinal;
            if (troco < 0 || troco > recebido) throw new ArgumentException(
                "Pagamentos não fecham com o total.");
            if (troco > 0) E(pag, "vTroco", F2(troco));

            // QR payload is key, 3, 2, the day taken from dhEmi positions 8-9, the total with two
            // decimals, tpRespaldo and protRespaldo, joined by '|'; Danfe later looks for "?p=" +
            // key + "|3|" in the final URL.
            string conteudo = chave + "|3|2|" + dhEmi.Substring(8, 2) + "|" +
                F2(totalFinal) + "|" + tpRespaldo + "|" + protRespaldo;
            var infSupl = E(nfe, "infNFeSupl", null);
            // The URL may hold neither '?' nor '|', so "?p=" marks the only query start and the
            // last '|' separates the Base64 signature read by ConferirQr.
            E(infSupl, "qrCode", Req(config, "urlQrCode", "https?://[^?|]{5,200}") +
                "?p=" + conteudo + "|" + AssinarQr(conteudo, cert));
            // urlChave must be 21 to 85 characters without '?' or '|'; Danfe prints it as the
            // lookup address.
            E(infSupl, "urlChave", Req(config, "urlChave", "[^?|]{21,85}"));

            // The reference covers only infNFe, so infNFeSupl lies outside the XML signature and
            // relies on its own QR signature; any change to infNFe after this point breaks
            // ConferirAssinatura.
            var sx = new SignedXml(doc);
            // RSA-SHA1 with inclusive C14N for SignedInfo and for the reference, SHA-1 digest;
            // ConferirAssinatura accepts only this signature method.
            sx.SigningKey = cert.GetRSAPrivateKey();
            sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            sx.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            var refer = new Reference("#NFe" + chave) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            refer.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            refer.AddTransform(new XmlDsigC14NTransform());
            sx.AddReference(refer);
            // The certificate is embedded in KeyInfo, but ConferirAssinatura verifies against the
            // certificate passed by the caller, not this copy.
            var ki = new KeyInfo();
            ki.AddClause(new KeyInfoX509Data(cert));
            sx.KeyInfo = ki;
            sx.ComputeSignature();
            nfe.AppendChild(doc.ImportNode(sx.GetXml(), true));
            return doc;
        }

        /// <summary>
        /// PKCS#1 v1.5 RSA signature with SHA-1 over the ASCII bytes of the payload, returned as
        /// Base64; ConferirQr verifies the same bytes with the public key.
        /// </summary>
        internal static string AssinarQr(string conteudo, X509Certificate2 cert)
        {
            return Convert.ToBase64String(cert.GetRSAPrivateKey().SignData(
                Encoding.ASCII.GetBytes(conteudo),
                HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        internal static bool ConferirQr(string qrCode, X509Certificate2 cert)
        {
            // Takes the text after the first "?p=" and splits at the last '|': left is the signed
            // payload, right the Base64 signature; malformed Base64 throws FormatException instead
            // of returning false.
            string p = qrCode.Substring(qrCode.IndexOf("?p=", StringComparison.Ordinal) + 3);
            int k = p.LastIndexOf('|');
            return cert.GetRSAPublicKey().VerifyData(
                Encoding.ASCII.GetBytes(p.Substring(0, k)), Convert.FromBase64String(p.Substring(k + 1)),
                HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// A null certificate, no private key or a certificate CNPJ other than 14 characters give
        /// false; otherwise only the first eight characters must match.
        /// </summary>
        private static bool DoEmitente(X509Certificate2 cert, string cnpj)
        {
            string doCert = cert == null ? "" : CnpjDoCertificado(cert);
            return cert != null && cert.HasPrivateKey && doCert.Length == 14 &&
                doCert.Substring(0, 8) == cnpj.Substring(0, 8);
        }

        // ---------- Certificado A1 no repositório do usuário ----------
        internal static void ValidarA1(X509Certificate2 cert, string cnpj, DateTime agora)
        {
            // Validity is judged on the caller's clock with a 30-day margin: a certificate whose
            // NotAfter is 20 days after agora is rejected, as is one not yet valid.
            if (!DoEmitente(cert, cnpj))
                throw new ArgumentException("Certificado A1 sem chave privada ou de outro CNPJ.");
            if (agora < cert.NotBefore || agora.AddDays(30) > cert.NotAfter)
                throw new ArgumentException(
                    "Certificado A1 vencido ou a vencer em menos de 30 dias (validade " +
                    cert.NotAfter.ToString("dd/MM/yyyy", Inv) +
                    "). Renove antes de usar a contingência.");
        }

        // Retorna o thumbprint; o PFX é zerado na saída. Se a gravação no repositório
        // falhar, a chave importada é apagada.
        internal static string ImportarA1(byte[] pfx, string senha, string cnpj, DateTime agora)
        {
            // The first load does not persist the key and serves only to validate and to look for
            // an existing copy; the caller's pfx array is zeroed on every exit, including
            // exceptions.
            try
            {
                using (var teste = new X509Certificate2(pfx, senha, X509KeyStorageFlags.UserKeySet))
                {
                    ValidarA1(teste, cnpj, agora);
                    using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        my.Open(OpenFlags.ReadOnly);
                        // Any certificate already present with the same thumbprint blocks the
                        // import, so an existing copy is left untouched.
                        if (my.Certificates.Find(X509FindType.FindByThumbprint,
                            teste.Thumbprint, false).Count > 0)
                            throw new ArgumentException(
                                "Este certificado já existe no Windows deste usuário; " +
                                "nada foi alterado. Remova-o antes de importar pelo PRINOREN.");
                    }
                }
                // The second load with PersistKeySet keeps the key container beyond this object;
                // this is the key ApagarChave deletes if adding to the store fails.
                var cert = new X509Certificate2(pfx, senha,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                // RemoverA1 requires this tag before deleting anything.
                cert.FriendlyName = MARCA;
                try
                {
                    using (var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        loja.Open(OpenFlags.ReadWrite);
                        loja.Add(cert);
                    }
                }
                catch
                {
                    // Without this cleanup a failed Add would leave a persisted key with no stored
                    // certificate pointing to it; the original exception is rethrown.
                    ApagarChave(cert);
                    throw;
                }
                // The thumbprint is the handle later passed to CertificadoA1 and RemoverA1.
                return cert.Thumbprint;
            }
            finally { Array.Clear(pfx, 0, pfx.Length); }
        }

        internal static X509Certificate2 CertificadoA1(string thumbprint, string cnpj, DateTime agora)
        {
            // Accepts exactly 40 hex digits in either case; null is treated as "" and fails.
            if (!Regex.IsMatch(thumbprint ?? "", "^[0-9A-Fa-f]{40}$"))
                throw new ArgumentException("Thumbprint do A1 inválido.");
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                my.Open(OpenFlags.ReadOnly);
                var achados = my.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                // Zero or several matches are both errors; the single match is revalidated for
                // CNPJ and expiry on every retrieval, so an expiring certificate stops being
                // returned while staying in the store.
                if (achados.Count != 1)
                    throw new ArgumentException("Certificado A1 não encontrado neste usuário do Windows.");
                ValidarA1(achados[0], cnpj, agora);
                return achados[0];
            }
        }

        internal static void RemoverA1(string thumbprint)
        {
            // The thumbprint is not format-checked here; a value that matches nothing removes
            // nothing and raises no error.
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                my.Open(OpenFlags.ReadWrite);
                var achados = my.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                // All or nothing: if any match lacks the MARCA friendly name, no certificate is
                // removed.
                if (achados.Cast<X509Certificate2>().Any(c => c.FriendlyName != MARCA))
                    throw new ArgumentException(
                        "Certificado não foi importado pelo PRINOREN; nada foi removido.");
                foreach (X509Certificate2 c in achados)
                {
                    // The certificate leaves the store even when deleting its key throws; that
                    // exception still propagates.
                    try { ApagarChave(c); }
                    finally { my.Remove(c); }
                }
            }
        }

        // Apaga do provedor (CNG ou CAPI) a chave privada ligada ao certificado.
        private static void ApagarChave(X509Certificate2 c)
        {
            // Property 2 is read in two passes: a null buffer returns the size in n, and false
            // means the certificate has no such property, so there is nothing to delete.
            int n = 0;
            if (!CertGetCertificateContextProperty(
                c.Handle, 2, IntPtr.Zero, ref n)) return; // sem chave para apagar
            IntPtr b = Marshal.AllocHGlobal(n);
            try
            {
                if (!CertGetCertificateContextProperty(c.Handle, 2, b, ref n)) return;
                // The buffer starts with two pointers to Unicode strings, container name then
                // provider name, followed by a 32-bit provider type at offset 2 * IntPtr.Size, so
                // the offsets follow the process bitness.
                string nome = Marshal.PtrToStringUni(Marshal.ReadIntPtr(b));
                string provider = Marshal.PtrToStringUni(Marshal.ReadIntPtr(b, IntPtr.Size));
                int tipo = Marshal.ReadInt32(b, 2 * IntPtr.Size);
                // A type of 0 takes the CNG path, where a key that no longer exists is skipped
                // instead of failing.
                if (tipo == 0) // CNG
                {
                    if (CngKey.Exists(nome, new CngProvider(provider)))
                        CngKey.Open(nome, new CngProvider(provider)).Delete();
                }
                else // CAPI
                {
                    // Opening the CSP with the stored type, provider and container binds to the
                    // existing key; turning off persistence before Clear makes Clear delete the
                    // container.
                    using (var csp = new RSACryptoServiceProvider(
                        new CspParameters(tipo, provider, nome)))
                    {
                        csp.PersistKeyInCsp = false;
                        csp.Clear(); // destrói a chave; Dispose do CSP não apaga
                    }
                }
            }
            finally { Marshal.FreeHGlobal(b); }
        }

        // ICP-Brasil: CNPJ vem do otherName OID 2.16.76.1.3.3 do SubjectAlternativeName.
        // Sem esse campo, fallback para o CN (texto após o último ':').
        internal static string CnpjDoCertificado(X509Certificate2 cert)
        {
            // Reads the SubjectAlternativeName extension by OID and scans its raw bytes for the
            // sequence in oid; without the extension the scan is empty and the CN fallback runs.
            var san = cert.Extensions["2.5.29.17"];
            byte[] raw = san == null ? new byte[0] : san.RawData;
            byte[] oid = { 0x06, 0x05, 0x60, 0x4C, 0x01, 0x03, 0x03 };
            // The loop bound keeps p + 3 inside the array, so the reads at p, p + 2 and p + 3 stay
            // in range.
            for (int i = 0; i + oid.Length + 4 <= raw.Length; i++)
            {
                if (!raw.Skip(i).Take(oid.Length).SequenceEqual(oid)) continue;
                int p = i + oid.Length;
                // After the OID the code expects 0xA0 at p, one of the listed values at p + 2 and
                // a length at p + 3, with text from p + 4; any mismatch or a length past the end
                // returns "" without trying the CN fallback.
                if (raw[p] != 0xA0 || !new byte[] { 4, 12, 19 }.Contains(raw[p + 2]) ||
                    p + 4 + raw[p + 3] > raw.Length) return "";
                // Only the first occurrence of the sequence is ever used.
                return Encoding.ASCII.GetString(raw, p + 4, raw[p + 3]).Trim();
            }
            // Fallback reads the simple name and keeps the trimmed text after its last ':'; a name
            // without ':' gives "".
            string nome = cert.GetNameInfo(X509NameType.SimpleName, false);
            int k = nome.LastIndexOf(':');
            return k < 0 ? "" : nome.Substring(k + 1).Trim();
        }

        // ---------- DANFE NFC-e em texto para impressora térmica ----------
        internal static string Danfe(
            string xmlAssinado, X509Certificate2 cert, int width, bool viaEstabelecimento,
            out string qrCode)
        {
            // DTD processing is prohibited, so a DOCTYPE makes Load throw.
            var doc = new XmlDocument();
            using (XmlReader r = XmlReader.Create(new StringReader(xmlAssinado),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                doc.Load(r);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("n", NS);
            // XPath helper returning trimmed inner text, or "" when the node is absent.
            Func<XmlNode, string, string> V = (no, p) =>
            {
                var x = no.SelectSingleNode(p, ns);
                return x == null ? "" : x.InnerText.Trim();
            };
            XmlNode inf = doc.SelectSingleNode("/n:NFe/n:infNFe", ns);
            string idAttr = inf == null ? "" : V(inf, "@Id");
            // A missing infNFe or an Id not 47 characters long leaves chave empty, which the
            // pattern check below rejects.
            string chave = idAttr.Length == 47 ? idAttr.Substring(3) : "";
            qrCode = V(doc, "/n:NFe/n:infNFeSupl/n:qrCode");
            // Structural checks come before any cryptography: key shape and check digit, model 65,
            // tpEmis 9, exactly one Signature element anywhere, and a QR whose payload begins with
            // this key.
            if (!Regex.IsMatch(chave, "^[0-9A-Z]{43}[0-9]$") || DV(chave.Substring(0, 43)) != chave[43] - '0' ||
                V(inf, "n:ide/n:mod") != "65" || V(inf, "n:ide/n:tpEmis") != "9" ||
                doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count != 1 ||
                !qrCode.Contains("?p=" + chave + "|3|"))
                throw new ArgumentException("O XML não é uma NFC-e de contingência assinada.");
            // The emitter CNPJ in the XML must belong to the certificate and both the XML and QR
            // signatures must verify with it; otherwise nothing is printed.
            if (!DoEmitente(cert, V(inf, "n:emit/n:CNPJ")) ||
                !ConferirAssinatura(xmlAssinado, cert) || !ConferirQr(qrCode, cert))
                throw new ArgumentException(
                    "Assinatura da NFC-e ou do QR não confere com o certificado do emitente.");
            // cols from Agent.Cols for the given width sizes every separator, centred line and
            // two-column line.
            int cols = Agent.Cols(width, 1);
            var t = new StringBuilder();
            string sep = new string('-', cols);
            Action<string> L = s => t.Append(s).Append('\n');
            // Centres by left padding only: with 32 columns a 16-character line gets 8 spaces;
            // lines at or over the width are printed unchanged.
            Action<string> C = s => L(s.Length >= cols ? s
                : new string(' ', (cols - s.Length) / 2) + s);
            // Puts a on the left and b flush right, always leaving at least one space, so overlong
            // pairs exceed cols instead of being cut.
            Action<string, string> dupla = (a, b) => L(a +
                new string(' ', Math.Max(1, cols - a.Length - b.Length)) + b);
            // Amounts in pt-BR with two to four decimals, so "1234.5" prints as "1.234,50".
            Func<string, string> br = v => Dec(v).ToString("#,##0.00##", Br);
            Func<string, string> dh = v => DateTimeOffset.ParseExact(v,
                "yyyy-MM-ddTHH:mm:sszzz", Inv).ToString("dd/MM/yyyy HH:mm:ss", Inv);
            Action cont = () => { C("EMITIDA EM CONTINGÊNCIA"); C("Pendente de autorização"); };

            string cnpj = V(inf, "n:emit/n:CNPJ");
            C(V(inf, "n:emit/n:xNome"));
            // Formats the fourteen characters as XX.XXX.XXX/XXXX-XX.
            C("CNPJ: " + cnpj.Substring(0, 2) + "." + cnpj.Substring(2, 3) + "." +
                cnpj.Substring(5, 3) + "/" + cnpj.Substring(8, 4) + "-" + cnpj.Substring(12));
            // Address parts that are empty or missing, such as xCpl which Emitir never writes, are
            // dropped before joining with commas.
            L(string.Join(", ", new[] { "xLgr", "nro", "xCpl", "xBairro", "xMun", "UF", "CEP" }
                .Select(n => V(inf, "n:emit/n:enderEmit/n:" + n)).Where(s => s != "")));
            C("Documento Auxiliar da Nota Fiscal"); C("de Consumidor Eletrônica");
            L(sep);
            cont();
            L(sep);
            if (V(inf, "n:ide/n:tpAmb") == "2")
            {
                C("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO -");
                C("SEM VALOR FISCAL");
                L(sep);
            }
            L("Código Descrição");
            dupla("Qtde Un x Valor unit.", "Valor total");
            // Each det prints a code and description line, then a quantity, unit and price line
            // with the item total on the right; quantity 2.5 prints as 2,5.
            XmlNodeList dets = inf.SelectNodes("n:det", ns);
            foreach (XmlNode d in dets)
            {
                L(V(d, "n:prod/n:cProd") + " " + V(d, "n:prod/n:xProd"));
                dupla("  " + Dec(V(d, "n:prod/n:qCom")).ToString("#,##0.####", Br) + " " +
                    V(d, "n:prod/n:uCom") + " x " + br(V(d, "n:prod/n:vUnCom")),
                    br(V(d, "n:prod/n:vProd")));
            }
            XmlNode icmsTot = inf.SelectSingleNode("n:total/n:ICMSTot", ns);
            // Freight, insurance and other charges are summed as Acréscimos; the amount-to-pay
            // line appears only when there is an addition or a discount.
            decimal acr = Dec(V(icmsTot, "n:vFrete")) + Dec(V(icmsTot, "n:vSeg")) + Dec(V(icmsTot, "n:vOutro"));
            decimal desc = Dec(V(icmsTot, "n:vDesc"));
            L(sep);
            dupla("Qtde. total de itens", dets.Count.ToString(Inv));
            dupla("Valor total R$", br(V(icmsTot, "n:vProd")));
            if (acr > 0) dupla("Acréscimos R$", acr.ToString("#,##0.00", Br));
            if (desc > 0) dupla("Desconto R$", desc.ToString("#,##0.00", Br));
            if (acr > 0 || desc > 0) dupla("Valor a pagar R$", br(V(icmsTot, "n:vNF")));
            dupla("FORMA DE PAGAMENTO", "VALOR PAGO R$");
            foreach (XmlNode p in inf.SelectNodes("n:pag/n:detPag", ns))
            {
                string tp = V(p, "n:tPag");
                string nomePag;
                // Codes absent from TPAG print as Outros with the raw code.
                dupla(TPAG.TryGetValue(tp, out nomePag) ? nomePag : "Outros (" + tp + ")", br(V(p, "n:vPag")));
            }
            string troco = V(inf, "n:pag/n:vTroco");
            if (troco != "") dupla("Troco R$", br(troco));
            L(sep);
            C("Consulte pela Chave de Acesso em");
            C(V(doc, "/n:NFe/n:infNFeSupl/n:urlChave"));
            // The 44-character key is split into eleven groups of four: six on the first line,
            // five on the second.
            string[] grupos = Regex.Matches(chave, ".{4}").Cast<Match>()
                .Select(m => m.Value).ToArray();
            C(string.Join(" ", grupos.Take(6)));
            C(string.Join(" ", grupos.Skip(6)));
            L(sep);
            string cpf = V(inf, "n:dest/n:CPF"), cnpjC = V(inf, "n:dest/n:CNPJ");
            // A CPF is formatted XXX.XXX.XXX-XX, else a 14-character dest CNPJ, else the
            // unidentified text; Emitir only ever writes a CPF.
            if (cpf.Length == 11)
                C("CONSUMIDOR CPF: " + cpf.Substring(0, 3) + "." + cpf.Substring(3, 3) + "." +
                    cpf.Substring(6, 3) + "-" + cpf.Substring(9));
            else if (cnpjC.Length == 14)
                C("CONSUMIDOR CNPJ: " + cnpjC.Substring(0, 2) + "." + cnpjC.Substring(2, 3) + "." +
                    cnpjC.Substring(5, 3) + "/" + cnpjC.Substring(8, 4) + "-" + cnpjC.Substring(12));
            else C("CONSUMIDOR NÃO IDENTIFICADO");
            C("NFC-e nº " + V(inf, "n:ide/n:nNF") + " Série " + V(inf, "n:ide/n:serie"));
            // dhEmi is shown as day/month/year and time in the note's own offset, with the
            // establishment-copy suffix when requested.
            C(dh(V(inf, "n:ide/n:dhEmi")) + (viaEstabelecimento ? " Via do Estabelecimento" : ""));
            cont();
            C("Entrada em contingência:");
            C(dh(V(inf, "n:ide/n:dhCont")));
            return t.ToString();
        }

        internal static byte[] DanfeBytes(
            string xmlAssinado, X509Certificate2 cert, int width, bool viaEstabelecimento)
        {
            // Danfe runs first and performs all checks, so invalid XML throws before any bytes
            // exist; it also hands back the QR URL printed below.
            string qr;
            byte[] cabec = Agent.Ticket(
                Danfe(xmlAssinado, cert, width, viaEstabelecimento, out qr), width, null, 1);
            // The QR data is the UTF-8 bytes of the whole URL; len is that count plus 3 and is
            // written into model.
            byte[] url = Encoding.UTF8.GetBytes(qr);
            int len = url.Length + 3;
            // Centraliza, QR modelo 2, tamanho do módulo, correção de erro nível M e gravação dos dados.
            byte[] model = { 0x1B, 0x61, 0x01, 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32,
                0x00, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x00, 0x1D, 0x28, 0x6B, 0x03,
                0x00, 0x31, 0x45, 0x31, 0x1D, 0x28, 0x6B, 0x00, 0x00, 0x31, 0x50, 0x30 };
            // Index 19 receives 3 for width 58 and 4 for any other width.
            model[19] = (byte)(width == 58 ? 3 : 4); // módulo em pontos
            // Indices 31 and 32 take len as a low byte then a high byte: 203 gives 203 and 0, 300
            // gives 44 and 1.
            model[31] = (byte)(len % 256);
            model[32] = (byte)(len / 256);
            byte[] tail = { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30, 0x0A, 0x0A,
                0x0A, 0x1B, 0x61, 0x00, 0x1D, 0x56, 0x00 };
            // The last six bytes of the Agent.Ticket output are dropped before the QR block, data
            // and tail are appended.
            return cabec.Take(cabec.Length - 6).Concat(model).Concat(url).Concat(tail).ToArray();
        }

        // Confere algoritmo rsa-sha1, referência única ao infNFe (1º filho) e a assinatura.
        internal static bool ConferirAssinatura(string xml, X509Certificate2 cert)
        {
            // XmlResolver is null, so loading fetches no external resources.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            var sx = new SignedXml(doc);
            // Only the first Signature element is read; when there is none the cast yields null
            // and LoadXml throws rather than returning false.
            sx.LoadXml((XmlElement)doc.GetElementsByTagName("Signature",
                SignedXml.XmlDsigNamespaceUrl)[0]);
            // Pinning the single reference to the Id of the root's first child, which must be
            // infNFe, means a valid signature over any other element does not pass; CheckSignature
            // with true verifies the signature value only, without building the certificate chain.
            XmlNode primeiro = doc.DocumentElement.FirstChild;
            return sx.SignedInfo.SignatureMethod == SignedXml.XmlDsigRSASHA1Url &&
                sx.SignedInfo.References.Count == 1 && primeiro != null &&
                primeiro.LocalName == "infNFe" &&
                ((Reference)sx.SignedInfo.References[0]).Uri ==
                "#" + ((XmlElement)primeiro).GetAttribute("Id") && sx.CheckSignature(cert, true);
        }
    }
}
