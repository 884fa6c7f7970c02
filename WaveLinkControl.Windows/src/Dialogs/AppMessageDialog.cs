namespace WaveLinkControl.Windows.Dialogs;

/// <summary>
/// The host's message boxes, in one place so every caller gets the same defaults: OK and no icon
/// unless asked for.
/// </summary>
internal static class AppMessageDialog
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        MessageBox.Show(text, caption, buttons, icon);
}
