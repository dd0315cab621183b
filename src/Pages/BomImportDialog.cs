using BOMInventoryClient.Services;

namespace BOMInventoryClient.Pages;

/// <summary>Excel 导入 BOM 前填写产品名称、型号与分类；OK 继续选文件。</summary>
public sealed class BomImportDialog : BomCreateDialog
{
    public BomImportDialog(ApiClient api) : base(api, forImport: true) { }
}
