// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Microsoft.WindowsAPICodePack-Shell), which no
// registry serves. Only the members TorraNix calls; the work is done by WPF's own file dialogs.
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
            if (IsFolderPicker)
            {
                Microsoft.Win32.OpenFolderDialog folderDialog = new Microsoft.Win32.OpenFolderDialog();
                folderDialog.InitialDirectory = InitialDirectory ?? "";
                if (folderDialog.ShowDialog() == true)
                {
                    FileName = folderDialog.FolderName;
                    return CommonFileDialogResult.Ok;
                }
                return CommonFileDialogResult.Cancel;
            }
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = InitialDirectory ?? "";
            if (fileDialog.ShowDialog() == true)
            {
                FileName = fileDialog.FileName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
