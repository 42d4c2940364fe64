using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalleLix.Infrastructure.Persistence;

/// <summary>
/// Para ve miktar SQLite'a 10 000 ile çarpılmış tamsayı olarak yazılır (1,2345 → 12345);
/// böylece toplama/sıralama veritabanında kesin yapılır. Ham SQL okuyanlar 10000'e böler.
/// </summary>
public sealed class DecimalLongConverter : ValueConverter<decimal, long>
{
    public const decimal Scale = 10000m;

    /// <summary>
    /// Digits beyond the fourth decimal are rounded away from zero, as Money.Round does.
    /// </summary>
    public DecimalLongConverter() : base(
        v => (long)decimal.Round(v * Scale, 0, MidpointRounding.AwayFromZero),
        v => v / Scale)
    { }
}
