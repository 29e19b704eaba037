using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace ZennoLix.Utility
{
    public static class Xml
    {
        /// <summary>
        /// Null when the file can't be read as that type.
        /// </summary>
        public static object DeserializeToObject(Type type, FileInfo file)
        {
            try
            {
                using (FileStream stream = file.OpenRead())
                {
                    return new XmlSerializer(type).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the object as XML to path, with xmlNamespace as the default namespace.
        /// </summary>
        public static void SerializeToXml(object obj, string path, string xmlNamespace)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, xmlNamespace);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(obj.GetType(), xmlNamespace).Serialize(stream, obj, namespaces);
            }
        }
    }

    public static class File
    {
        /// <summary>
        /// Whether a file can be created in the directory.
        /// </summary>
        public static bool IsWritableDir(DirectoryInfo dir)
        {
            try
            {
                string probe = Path.Combine(dir.FullName, Path.GetRandomFileName());
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class TextFile
    {
        /// <summary>
        /// A reader in the encoding of the stream's byte order mark, else in UTF-8 when the text is
        /// valid UTF-8, else in the system's default code page.
        /// </summary>
        public static StreamReader StreamReaderWithEncodingDetection(Stream stream)
        {
            var content = new MemoryStream();
            stream.CopyTo(content);
            content.Position = 0;
            Encoding encoding = new UTF8Encoding(false);
            try
            {
                new UTF8Encoding(false, true).GetString(content.ToArray());
            }
            catch (DecoderFallbackException)
            {
                encoding = Encoding.Default;
            }
            return new StreamReader(content, encoding, true);
        }
    }
}
