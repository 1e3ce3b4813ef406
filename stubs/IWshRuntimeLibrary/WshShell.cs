// Stand-in for the IWshRuntimeLibrary COM interop assembly (Windows Script Host Object Model), which
// no registry serves. Only the members the Updater calls; the Windows Script Host itself does the
// work, reached late-bound through its ProgID "WScript.Shell".
using System;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        private readonly dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(shell.CreateShortcut(pathLink));
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly dynamic link;

            public WshShortcut(dynamic link)
            {
                this.link = link;
            }

            public string Description { get => link.Description; set => link.Description = value; }
            public string TargetPath { get => link.TargetPath; set => link.TargetPath = value; }

            public void Save()
            {
                link.Save();
            }
        }
    }
}
