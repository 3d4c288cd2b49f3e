// Stand-in for the maker's Alsaren.IUS.Common.IO library: buffers over bytes or a file, and file helpers.
using System.IO;

namespace Alsaren.IUS.Common.IO
{
    public interface IBuffer
    {
        byte[] ToArray();
    }

    public class ByteBuffer : IBuffer
    {
        private readonly byte[] _data;

        public ByteBuffer(byte[] data)
        {
            _data = data;
        }

        public byte[] ToArray()
        {
            return _data;
        }
    }

    public class FileBuffer : IBuffer
    {
        private readonly string _path;

        public FileBuffer(string path)
        {
            _path = path;
        }

        public byte[] ToArray()
        {
            return File.ReadAllBytes(_path);
        }
    }

    public static class FileHelper
    {
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
