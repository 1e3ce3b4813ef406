// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Microsoft.WindowsAPICodePack-Shell), which no
// registry serves. Only the members TorraNix calls; its callers all pick a folder, which WPF's own
// OpenFolderDialog does.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public CommonFileDialogResult ShowDialog()
        {
            Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog();
            dialog.InitialDirectory = InitialDirectory ?? "";
            if (dialog.ShowDialog() == true)
            {
                FileName = dialog.FolderName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
