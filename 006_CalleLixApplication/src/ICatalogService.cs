/*
 * Declares the catalog contract: categories, products looked up by barcode or PLU, stock
 * adjustments and history, and paged product and stock-movement searches. Lookups return a
 * nullable product, so callers must handle no match. Product saves, activation changes, stock
 * adjustments and untracking take an optional id for the acting user.
 */
using CalleLix.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalleLix.Application
{
    public interface ICatalogService
    {
        // Categories
        Task<List<Category>> GetCategoriesAsync(bool includeInactive = false);
        Task<Category> SaveCategoryAsync(Category c);

        // Products
        Task<List<Product>> GetProductsAsync(ProductFilter f);
        Task<Product?> FindByBarcodeAsync(string barcode);
        Task<Product?> FindByPluAsync(int plu);

        /// <summary>Etiket barkodu ile BAŞKA bir ürünün dâhili/PLU barkodu çakışan kayıtları.</summary>
        Task<List<(string Name, string ProductBarcode, string ScaleBarcode)>> ScaleLabelConflictsAsync();
        Task<List<Product>> GetPluProductsAsync();
        Task<Product> SaveProductAsync(Product p, Guid? userId);

        // Stock
        Task SetActiveAsync(Guid productId, bool active, Guid? userId);
        /// <summary>
        /// delta is a signed change to stock, recorded together with a movement type and a reason.
        /// </summary>
        Task AdjustStockAsync(Guid productId, decimal delta, StockMovementType type, string reason, Guid? userId);
        /// <summary>Stok takibinden çık — stoksuz ürüne çevir.</summary>
        Task ConvertToUntrackedAsync(Guid productId, string reason, bool confirmed, Guid? userId);
        /// <summary>
        /// take caps how many rows come back, 300 by default.
        /// </summary>
        Task<List<StockRow>> GetStockHistoryAsync(Guid? productId, int take = 300);

        // Product editor & ürün sayfası
        Task<Product?> GetProductAsync(Guid id);
        Task<ProductPage> SearchProductsAsync(ProductQuery q);
        Task<StockMovePage> SearchStockAsync(StockMoveQuery q);
    }
}
