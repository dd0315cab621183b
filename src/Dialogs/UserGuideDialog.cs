/*
 * Shows a fixed usage guide in a read-only, scrolling text box, with a close button docked below
 * it.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>使用说明：按左侧菜单与顶部菜单逐项介绍常用操作。</summary>
public sealed class UserGuideDialog : Form
{
    /// <summary>
    /// A verbatim string, so its line breaks come from the source file itself and may be CRLF or
    /// LF.
    /// </summary>
    private const string Guide = @"BOM 库存管理系统 使用说明

【仪表盘】查看器件、BOM、仓库、库存批次总数；点击快捷入口卡片直接进入对应页面。

【器件库】按编码 / 型号 / 描述搜索器件；“新增”“编辑”（或双击行）维护器件资料，类型取自字典；
“导入 Excel”先选择采购渠道，再选择采购订单 / 清单文件，导入后显示成功与跳过条数及原因。

【BOM 管理】搜索 BOM；“新建 BOM”填写产品名称、料号与分类；“查看”或双击打开 BOM 编辑器，
进入编辑后可修改表头、增删改明细行，完成后发布、归档或复制为新版本；
“Excel导入”按模板（可先“下载模板”）把 Excel 明细生成 BOM，缺少的器件会自动建档。

【入库单】选择器件与仓库，填写批次、数量、单价、库位后提交；也可批量导入 Excel，
或用“手机扫码”在手机上录入；“入库记录”查看历史入库流水。

【出库单】选择器件与仓库后显示现有库存与批次，填写数量提交；超出库存时会先提示确认。

【库存查询】按器件、仓库、库位筛选批次库存；双击行可编辑器件；“导出库存”“导入库存”（入库累加或覆盖设置）
需要相应功能权限。

【库位汇总】按仓库查看每个库位的批次数、器件数与总数量。

【管理菜单】仓库管理、供应商（含供应商编码映射与反查）、库存调拨（源仓与目标仓不能相同，可打印调拨单）、
库存盘点（按仓库开始盘点，录入实盘数量后完成，差异自动调整库存）。

【系统菜单】组织成员（添加成员、调整角色与功能权限、邀请码）、操作日志（按操作、对象、关键字与日期查询）、
字典管理（物料类型与封装：新增、编辑、停用、删除、合并）。

【账户菜单】账户设置（显示名称、密码、组织名称）、加入组织（输入邀请码）、注销并重新登录。

各列表页右上角均可“打印 / 预览”与“导出 Excel”；列宽调整会自动记住。";

    public UserGuideDialog()
    {
        LoginForm.StyleDialog(this, "使用说明", new Size(720, 600));
        var text = new TextBox
        {
            Text = Guide.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = UiTheme.BgCard,
            Font = UiTheme.FontBody,
            Dock = DockStyle.Fill
        };
        var close = new SecondaryButton { Text = "关闭", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom, Height = 36 };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16), BackColor = UiTheme.BgCard };
        body.Controls.Add(text);
        // close is added after the Fill text box, so it docks first along the bottom and the text
        // fills the rest.
        body.Controls.Add(close);
        Controls.Add(body);
        // Esc closes the dialog.
        CancelButton = close;
    }
}
