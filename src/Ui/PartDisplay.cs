using BOMInventoryClient.Services;

namespace BOMInventoryClient.Ui;

/// <summary>器件在下拉框与表格中的显示文字。</summary>
public static class PartDisplay
{
    /// <summary>型号，无型号时用描述；下拉项显示为 "{InternalCode} · {Label}"。</summary>
    public static string Label(PartDto p) =>
        !string.IsNullOrWhiteSpace(p.ManufacturerPn) ? p.ManufacturerPn! : p.Description ?? "";

    /// <summary>供应商编号：类型为 supplier 的编码，主编码优先。</summary>
    public static string SupplierCode(PartDto p) =>
        p.Codes?.Where(c => c.CodeType == "supplier").OrderByDescending(c => c.IsPrimary).FirstOrDefault()?.Code ?? "";
}
