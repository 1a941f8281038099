/*
 * Describes one cached product: an id, a name and an integer price in cents.
 */
namespace RalteNix {
    internal sealed class ProdutoOffline { public string id { get; set; } public string nome { get; set; } public int preco_centavos { get; set; } }
}
