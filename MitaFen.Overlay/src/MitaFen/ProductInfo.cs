namespace MitaFen;

internal static class ProductInfo
{
    /// <summary>The product's name: it names the configuration folder and owns the host settings.</summary>
    internal const string Name = "MitaFen";
}
