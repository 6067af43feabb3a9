/*
 * Windows file helper that opens a path in Notepad and resolves file names against the
 * application's base directory.
 */
using System.Diagnostics;
using System.IO;
using velrevia.Core;

namespace fendazaservice.Windows;

internal class WindowsFileManager : IFileManager
{
    public void OpenInEditor(string path)
    {
        Process.Start("notepad.exe", path);
    }

    public string ProvidePath(string filename)
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);
}
