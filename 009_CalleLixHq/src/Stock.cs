using System.Text.Json;
using CalleLix.Licensing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Hq;

// One product's stock at one branch (a "cell").
public sealed record StockBranchCell(Guid BranchId, string Code, decimal Stock, DateTime AsOf, bool Low);

// One product row on the HQ stock view: product identity + per-branch
// stock + company-wide total.
public sealed record StockRow(
    string Key, string Name, string Barcode, decimal Total, List<StockBranchCell> Branches);
