// Stand-in for Unity's UnityEngine.Networking download handlers: a memory buffer and a file writer.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text => Text();

        internal virtual string Text() => null;

        internal virtual void Open()
        {
        }

        internal virtual void Receive(byte[] data, int length)
        {
        }

        // Called when the transfer ends; aborted is true when the request was disposed before it finished.
        internal virtual void Close(bool aborted)
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();

        internal override void Receive(byte[] data, int length) => buffer.Write(data, 0, length);

        // UTF-8, without a byte-order mark.
        internal override string Text() => Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length).TrimStart('\uFEFF');
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        public bool removeFileOnAbort { get; set; }

        // Creates or overwrites the file once the response starts.
        internal override void Open() => file = new FileStream(path, FileMode.Create, FileAccess.Write);

        internal override void Receive(byte[] data, int length) => file.Write(data, 0, length);

        internal override void Close(bool aborted)
        {
            file?.Dispose();
            file = null;
            if (aborted && removeFileOnAbort && File.Exists(path))
                File.Delete(path);
        }
    }
}
