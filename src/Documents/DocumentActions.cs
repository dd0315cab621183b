/*
 * Builds table documents stamped with print time and operator, and drives their two outputs: an
 * Excel file written from XlsxReportBuilder bytes through a save dialog, and a print preview over
 * a TablePrintDocument. CreateButtons wires a print and an export button to a caller-supplied
 * build delegate that runs on every click, so the output reflects the data at click time.
 * CreateToolbar puts those buttons in a top-docked panel. Failures in building, exporting or
 * previewing are caught and shown in a message box instead of being propagated.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Documents
{
    /// <summary>
    /// 「打印 / 导出 Excel」的统一逻辑 + 嵌入面板的工具栏工厂。
    /// 使用方式（每个页面都三件套）：
    ///   1) 构造 <see cref="TableDocument"/>（用 <see cref="GridDocumentFactory"/> 或手写）。
    ///   2) 工具栏 <c>DocumentActions.CreateToolbar(build, "文件名基准")</c> 并放到列表上方。
    ///   3) 父类 <c>Dock = Fill</c>；listToolbar 会自动居上对齐。
    ///
    /// 这样「打印预览 / 导出」按钮物理位置就稳定地挂在面板自身，
    /// 不依赖主窗口的 quickbar 临时替换。
    /// </summary>
    public static class DocumentActions
    {
        /// <summary>
        /// 新建文档并自动带上公司名称、打印时间、操作人三项元数据。
        /// 调用方后续可正常使用 <see cref="TableDocument.AddColumn(string, double?, double?, DocAlign)"/>
        /// 与 <see cref="TableDocument.AddRow(string[])"/> 添加列与数据行。
        /// </summary>
        public static TableDocument Create(string title, UserSession? session)
        {
            // With a null session, org is null and the company name falls back to the placeholder
            // text.
            var org = session?.CurrentOrgName;
            var doc = new TableDocument
            {
                Title = title,
                CompanyName = string.IsNullOrWhiteSpace(org) ? "（未设置公司名称）" : org!
            };
            // The print time is captured when the document is created, at minute precision.
            doc.Meta.Add(new DocMeta("打印时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
            // The display name is preferred, and a blank one falls back to Username. With a null
            // session, who is null and no operator entry is added.
            var who = !string.IsNullOrWhiteSpace(session?.DisplayName) ? session!.DisplayName : session?.Username;
            if (!string.IsNullOrWhiteSpace(who))
                doc.Meta.Add(new DocMeta("操作人", who!));
            return doc;
        }

        // ============================================================
        //  通用操作
        // ============================================================
        public static void Export(IWin32Window owner, TableDocument doc, string suggestedFileName)
        {
            // The suggested name is sanitized first. The dialog opens on the desktop and appends
            // .xlsx when the user leaves it out.
            using var dlg = new SaveFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = SanitizeFileName(suggestedFileName),
                Title = "导出 Excel",
                AutoUpgradeEnabled = false,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                RestoreDirectory = true,
                AddExtension = true,
                DefaultExt = ".xlsx",
            };
            // Cancelling returns before anything is built or written.
            if (dlg.ShowDialog(owner) != DialogResult.OK) return;

            try
            {
                // A Control owner gets its own Cursor changed; any other owner falls back to
                // Cursor.Current. The inner finally restores the cursor even when Build or the
                // write throws, before the outer catch shows the error.
                if (owner is Control waitControl) waitControl.Cursor = Cursors.WaitCursor; else Cursor.Current = Cursors.WaitCursor;
                try
                {
                    var data = XlsxReportBuilder.Build(doc);
                    File.WriteAllBytes(dlg.FileName, data);
                }
                finally
                {
                    if (owner is Control restoreControl) restoreControl.Cursor = Cursors.Default; else Cursor.Current = Cursors.Default;
                }

                // The success prompt is reached only after the bytes were fully written.
                if (MessageBox.Show(
                        $"已导出：\n{dlg.FileName}\n\n是否立即打开所在文件夹？",
                        "导出成功",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // The /select switch opens Explorer with the file highlighted. The path is
                    // quoted so that spaces in it survive.
                    Process.Start("explorer.exe", $"/select,\"{dlg.FileName}\"");
                }
            }
            catch (Exception ex)
            {
                // Errors from building, writing or starting Explorer all land here and are
                // reported, not rethrown.
                MessageBox.Show(owner, $"导出失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void ShowPreview(IWin32Window owner, TableDocument doc)
        {
            try
            {
                // Both objects are disposed when the try block exits, the dialog before the print
                // document because of the reverse order of using declarations.
                using var pdoc = new TablePrintDocument(doc);
                using var dlg = new PrintPreviewDialog
                {
                    Text = $"打印预览 - {doc.Title}",
                    StartPosition = FormStartPosition.CenterParent,
                    Width = 960,
                    Height = 760,
                    MinimizeBox = false,
                    MaximizeBox = true,
                    Document = pdoc,
                };
                // Zoom is set to 1.0 first, then AutoZoom recomputes it to fit the page into the
                // preview area.
                dlg.PrintPreviewControl.Zoom = 1.0;
                dlg.PrintPreviewControl.AutoZoom = true;
                dlg.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, $"无法生成打印预览：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ============================================================
        //  内联按钮（放在父面板自己的工具栏里）
        // ============================================================
        /// <summary>
        /// 创建"打印 / 导出"两个按钮（小尺寸、与顶栏按钮风格一致），
        /// 调用方负责排列。<paramref name="build"/> 会被调用时刻的当前数据组装产物。
        /// </summary>
        public static (SecondaryButton print, SecondaryButton export) CreateButtons(Func<TableDocument?> build)
        {
            var print = new SecondaryButton
            {
                Text = "打印 / 预览",
                Icon = AppIcon.Document,
                Size = new Size(108, 32),
            };
            var export = new SecondaryButton
            {
                Text = "导出 Excel",
                Icon = AppIcon.Download,
                Size = new Size(108, 32),
            };

            // The build delegate runs on each click. A null result means there is nothing to print
            // and is skipped silently.
            print.Click += (s, _) =>
            {
                try
                {
                    var doc = build();
                    if (doc != null)
                    {
                        // The owner is the form holding the clicked button. A button not yet
                        // placed on a form does nothing.
                        var form = (s as Control)?.FindForm();
                        if (form != null) ShowPreview(form, doc);
                    }
                }
                catch (Exception ex)
                {
                    // This catches failures of build itself, because ShowPreview handles its own
                    // errors. The box has no owner window.
                    MessageBox.Show($"组装单据失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            export.Click += (s, _) =>
            {
                try
                {
                    var doc = build();
                    if (doc != null)
                    {
                        var form = (s as Control)?.FindForm();
                        // The name is the title plus a minute timestamp in the pattern
                        // Title_yyyyMMdd_HHmm.xlsx. Export replaces any characters that are
                        // invalid in file names.
                        if (form != null)
                            Export(form, doc, $"{doc.Title}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"组装单据失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            return (print, export);
        }

        /// <summary>
        /// 创建一条工具栏 Panel（高度 44px，按钮右对齐）。
        /// 用于把"打印 / 预览 / 导出"按钮放到页面自己的工具条里，
        /// 而不是依赖主窗口标题栏那个跟随当前页面切换的 quickbar。
        /// </summary>
        public static Panel CreateToolbar(Func<TableDocument?> build, string fileNameBase)
        {
            // With a height of 44 and 32-pixel buttons placed at y = 6, the bar leaves a 6-pixel
            // margin above and below.
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = UiTheme.BgApp,
            };

            var (printBtn, exportBtn) = CreateButtons(build);
            // These left-side positions apply only until the first Resize, which moves both
            // buttons to the right edge.
            printBtn.Location  = new Point(0, 6);
            exportBtn.Location = new Point(printBtn.Width + 8, 6);
            // 右对齐：Anchor Right+Top，让窗口 resize 时也保持在右侧
            printBtn.Anchor  = AnchorStyles.Top | AnchorStyles.Right;
            exportBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(printBtn);
            bar.Controls.Add(exportBtn);

            // 面板 Resize 时手动再贴一次（防止 Anchor 失效）
            bar.Resize += (_, _) =>
            {
                // Print sits 4 px from the right edge, with export to its left and an 8 px gap.
                // For a 600 px bar, print is at x = 600 − 108 − 4 = 488 and export at 600 − 108 −
                // 108 − 12 = 372, so export ends at 480.
                printBtn.Location  = new Point(bar.Width - printBtn.Width - 4,  6);
                exportBtn.Location = new Point(bar.Width - printBtn.Width - exportBtn.Width - 12, 6);
            };

            return bar;
        }

        /// <summary>
        /// Each character invalid in file names, such as a slash in a title, is replaced with an
        /// underscore.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
