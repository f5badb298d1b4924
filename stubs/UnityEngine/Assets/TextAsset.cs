// Stand-in for UnityEngine.TextAsset (no Unity here): a text or binary file's contents.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_bytes;

        public TextAsset(string text)
        {
            m_bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        // Resources makes one from a file's bytes.
        internal TextAsset(byte[] bytes)
        {
            m_bytes = (byte[])bytes.Clone();
        }

        // The bytes read as text (UTF-8 unless a byte order mark says otherwise; the mark is left out).
        public string text
        {
            get
            {
                using (var reader = new StreamReader(new MemoryStream(m_bytes), Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public byte[] bytes
        {
            get { return (byte[])m_bytes.Clone(); }
        }
    }
}
