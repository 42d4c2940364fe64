/*
 * POS error types; the duplicate-barcode one builds a Turkish message naming the conflicting
 * barcode.
 */
namespace CalleLix.Application;

public class PosException : Exception
{
    public PosException(string message) : base(message) { }
}

public sealed class DuplicateBarcodeException : PosException
{
    public DuplicateBarcodeException(string barcode) : base($"Bu barkod başka bir ürüne atanmış: {barcode}") { }
}
