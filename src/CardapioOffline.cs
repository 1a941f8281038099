/*
 * Holds a cached menu snapshot: two product arrays, table count, service rate, payment methods,
 * versions and expiry.
 */
using System;
using System.Globalization;
namespace RalteNix {
    internal sealed class CardapioOffline {
        public bool ok { get; set; }
        public string loja_id { get; set; }
        public string versao { get; set; }
        public string valido_ate { get; set; }
        public long? versao_autoridade { get; set; }
        public ProdutoOffline[] produtos { get; set; }
        public ProdutoOffline[] produtos_mesa { get; set; }
        public int mesas_qtd { get; set; }
        public int servico_bps { get; set; }
        public FormaOffline[] formas { get; set; }
        /// <summary>
        /// Parses valido_ate with the invariant culture on every read; null throws
        /// ArgumentNullException, bad text throws FormatException.
        /// </summary>
        internal DateTimeOffset Validade { get { return DateTimeOffset.Parse(valido_ate, CultureInfo.InvariantCulture); } }
    }
}
