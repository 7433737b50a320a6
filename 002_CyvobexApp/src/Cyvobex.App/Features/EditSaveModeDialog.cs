using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// Asks how an edit is saved: as a copy beside the original or over it; "remember" makes the
/// choice the settings' save behaviour. <see cref="Choice"/> is null when cancelled.
/// </summary>
public sealed class EditSaveModeDialog : Window
{
    private readonly CheckBox remember;

    public EditSaveModeDialog(EditKind kind)
    {
        Title = EditKinds.Name(kind);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        BatchUi.ApplyTheme(this);
        AutomationProperties.SetAutomationId(this, "EditSaveMode");

        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Lf("如何保存{0}后的图片？", EditKinds.Name(kind)),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        panel.Children.Add(BatchUi.Note(Loc.L("另存副本：在原图旁边生成新文件。\n覆盖原图：原图先移到回收站（可放回），再写入编辑结果。")));
        remember = BatchUi.Check(Loc.L("记住此选择，下次不再询问"), false, _ => { }, "EditSaveMode.Remember");
        remember.Margin = new Thickness(0, 12, 0, 12);
        panel.Children.Add(remember);

        var copy = BatchUi.Button(Loc.L("另存副本"), () => Choose(EditSaveMode.Copy), "EditSaveMode.Copy");
        copy.IsDefault = true;
        var overwrite = BatchUi.Button(Loc.L("覆盖原图"), () => Choose(EditSaveMode.Overwrite), "EditSaveMode.Overwrite");
        var cancel = BatchUi.Button(Loc.L("取消"), Close, "EditSaveMode.Cancel");
        cancel.IsCancel = true;
        var buttons = BatchUi.Horizontal(copy, overwrite, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>The chosen save mode; null when the dialog was cancelled.</summary>
    public EditSaveMode? Choice { get; private set; }

    /// <summary>Whether the choice is to be remembered.</summary>
    public bool Remember => remember.IsChecked == true;

    private void Choose(EditSaveMode mode)
    {
        Choice = mode;
        DialogResult = true;
    }
}
