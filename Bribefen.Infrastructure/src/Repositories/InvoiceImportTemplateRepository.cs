/*
 * Keeps a supplier's active import template: the delimiter, the header and first data rows, and
 * which column holds each invoice field (barcode, code, description, quantities, prices,
 * discounts, VAT and line total). A read returns the newest active row, or null when the id is
 * invalid or the query fails. An upsert updates the supplier's active row or rows if any exist,
 * otherwise it inserts one. Upsert failures are logged and rethrown.
 */
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Bribefen.Application.Session;

namespace Bribefen.Infrastructure.Repositories;

public sealed class InvoiceImportTemplateRepository
{
    private readonly DbContext _db;

    public InvoiceImportTemplateRepository(DbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// An id of 0 or less returns null without a query. ORDER BY ID DESC picks the newest row when
    /// more than one active row exists.
    /// </summary>
    public async Task<InvoiceImportTemplate?> GetActiveForSupplierAsync(int supplierId)
    {
        if (supplierId <= 0)
            return null;

        try
        {
            return await _db.QueryFirstOrDefaultAsync<InvoiceImportTemplate>(
                "SELECT TOP 1 * FROM InvoiceImportTemplates WHERE SupplierId=@supplierId AND Active=1 ORDER BY ID DESC",
                new { supplierId });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceImportTemplateRepository.GetActiveForSupplierAsync");
            return null;
        }
    }

    /// <summary>
    /// The existence test and the WHERE clause look only at Active=1 rows, so inactive templates
    /// are never rewritten. If template.Active is false, the update writes Active=0 onto the
    /// current active row. The supplier is then left with no active template, and
    /// GetActiveForSupplierAsync returns null. An insert made with Active false is likewise never
    /// found by that read. Every active row for the supplier receives the same values. SupplierId
    /// is not range-checked here, so a 0 id reaches the database.
    /// </summary>
    public async Task UpsertAsync(InvoiceImportTemplate template)
    {
        try
        {
            // Each property of the parameter object must keep the exact name of its @ placeholder.
            // UpdatedBy fills both CreatedBy and UpdatedBy on insert.
            await _db.ExecuteAsync(
                "IF EXISTS (SELECT 1 FROM InvoiceImportTemplates WHERE SupplierId=@SupplierId AND Active=1) " +
                "BEGIN " +
                "  UPDATE InvoiceImportTemplates SET " +
                "    Name=@Name, Delimiter=@Delimiter, HeaderRow=@HeaderRow, FirstDataRow=@FirstDataRow, " +
                "    BarcodeColumn=@BarcodeColumn, ProductCodeColumn=@ProductCodeColumn, DescriptionColumn=@DescriptionColumn, " +
                "    QuantityColumn=@QuantityColumn, UnitsPerPackageColumn=@UnitsPerPackageColumn, " +
                "    UnitPriceWithoutVatColumn=@UnitPriceWithoutVatColumn, UnitPriceWithVatColumn=@UnitPriceWithVatColumn, " +
                "    DiscountPercentColumn=@DiscountPercentColumn, ExtraDiscountPercentColumn=@ExtraDiscountPercentColumn, " +
                "    VatPercentColumn=@VatPercentColumn, LineTotalColumn=@LineTotalColumn, " +
                "    Active=@Active, UpdatedAt=GETDATE(), UpdatedBy=@UpdatedBy " +
                "  WHERE SupplierId=@SupplierId AND Active=1 " +
                "END ELSE BEGIN " +
                "  INSERT INTO InvoiceImportTemplates " +
                "    (SupplierId, Name, Delimiter, HeaderRow, FirstDataRow, BarcodeColumn, ProductCodeColumn, DescriptionColumn, " +
                "     QuantityColumn, UnitsPerPackageColumn, UnitPriceWithoutVatColumn, UnitPriceWithVatColumn, DiscountPercentColumn, " +
                "     ExtraDiscountPercentColumn, VatPercentColumn, LineTotalColumn, Active, CreatedBy, UpdatedBy) " +
                "  VALUES " +
                "    (@SupplierId, @Name, @Delimiter, @HeaderRow, @FirstDataRow, @BarcodeColumn, @ProductCodeColumn, @DescriptionColumn, " +
                "     @QuantityColumn, @UnitsPerPackageColumn, @UnitPriceWithoutVatColumn, @UnitPriceWithVatColumn, @DiscountPercentColumn, " +
                "     @ExtraDiscountPercentColumn, @VatPercentColumn, @LineTotalColumn, @Active, @UpdatedBy, @UpdatedBy) " +
                "END",
                new
                {
                    template.SupplierId,
                    template.Name,
                    template.Delimiter,
                    template.HeaderRow,
                    template.FirstDataRow,
                    template.BarcodeColumn,
                    template.ProductCodeColumn,
                    template.DescriptionColumn,
                    template.QuantityColumn,
                    template.UnitsPerPackageColumn,
                    template.UnitPriceWithoutVatColumn,
                    template.UnitPriceWithVatColumn,
                    template.DiscountPercentColumn,
                    template.ExtraDiscountPercentColumn,
                    template.VatPercentColumn,
                    template.LineTotalColumn,
                    template.Active,
                    UpdatedBy = UserSession.Current.Emri
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceImportTemplateRepository.UpsertAsync");
            throw;
        }
    }
}
