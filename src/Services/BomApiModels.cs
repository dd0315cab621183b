/*
 * Immutable positional records that carry item data: a nested line item that holds its own
 * children, and a flat row keyed by a required part id.
 */
namespace BOMInventoryClient.Services
{
    /// <summary>
    /// Children holds records of the same type, so one item forms a tree. Record equality compares
    /// that array by reference, not element by element.
    /// </summary>
    public sealed record BomItemDto(
        long Id,
        long BomId,
        long? ParentItemId,
        string Path,
        long? PartId,
        string PartInternalCode,
        string PartManufacturerPn,
        string PartSupplierCode,
        string PartDescription,
        string PartPackage,
        string PartPackageName,
        long? ChildBomId,
        double Quantity,
        string ReferenceDesignator,
        int SortOrder,
        string Remark,
        string FitType,
        string DnfReason,
        bool IsOptional,
        BomItemDto[] Children);

    /// <summary>
    /// Unlike BomItemDto, PartId cannot be null and there is no nesting. ReferenceDesignators is
    /// also compared by reference.
    /// </summary>
    public sealed record BomSummaryItemDto(
        long PartId,
        string PartInternalCode,
        string PartManufacturerPn,
        string PartSupplierCode,
        string PartDescription,
        string PartPackage,
        string PartPackageName,
        double TotalQuantity,
        string FitType,
        string[] ReferenceDesignators);
}
