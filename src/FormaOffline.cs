/*
 * Holds one payment method as two text values: its forma code and nome.
 */
namespace RalteNix {
    internal sealed class FormaOffline { public string forma { get; set; } public string nome { get; set; } }
}
