// Stand-in for NiceIO's NPath: a file system path with the few helpers the linker calls.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        private readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public NPath Combine(string part)
        {
            return new NPath(Path.Combine(_path, part));
        }

        public bool FileExists()
        {
            return File.Exists(_path);
        }

        public bool DirectoryExists()
        {
            return Directory.Exists(_path);
        }

        public string ReadAllText()
        {
            return File.ReadAllText(_path);
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
