/*
 * Declares the enums a label design uses: printer language, element kinds, the product fields a
 * field element can show, and text alignment.
 */
namespace CalleLix.Application;

public enum LabelLanguage { WindowsDriver, Tspl, Zpl }

public enum LabelElementKind { Text, Field, Barcode, Qr, Rectangle, Line, Ellipse, Image }

public enum LabelField
{
    ProductName,
    Brand,
    Model,
    Variant,
    Size,
    Color,
    Barcode,
    StockCode,
    Price,
    DiscountedPrice,
    OldPrice,
    UnitPrice,
    Unit,
    Category,
    Description,
    Company,
    PrintDate,
    Lot,
    ExpiryDate,
    VatRate
}

public enum TextAlign { Left, Center, Right }
