// Stand-in for the Windows Scripting runtime's FileSystemObject (COM, not on this machine),
// holding just what TelroVo.ImportPFXToToken2 calls.
using System.IO;

namespace Scripting
{
    public enum SpecialFolderConst
    {
        TemporaryFolder = 2,
    }

    public class Folder
    {
        public string Path { get; internal set; }
    }

    public class FileSystemObject
    {
        public Folder GetSpecialFolder(SpecialFolderConst folder)
        {
            return new Folder { Path = System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar) };
        }

        public bool FileExists(string fileSpec)
        {
            return File.Exists(fileSpec);
        }

        public void DeleteFile(string fileSpec)
        {
            File.Delete(fileSpec);
        }
    }
}
