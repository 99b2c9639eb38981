/*
 * Writes the tracer's recorded dependencies as indented XML compressed with gzip. The document
 * holds one item per traced key, ordered by the key's string form, and each item has a reason
 * element for every source recorded against that key.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Serialization
{
    public class DependencyDumpStep : IStep
    {
        private readonly string _path;

        public DependencyDumpStep(string path)
        {
            _path = path;
        }

        public void Process(LinkContext context)
        {
            var tracer = ((UnityLinkContext)context).Tracer;
            // The parent folder of the target file is created first, because File.Create fails
            // when its directory does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // The writer is disposed before the gzip stream, so the XML is flushed into the stream
            // before compression finishes.
            using (var stream = new GZipStream(File.Create(_path), CompressionMode.Compress))
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("dependencies");
                foreach (var entry in tracer.Dependencies.OrderBy(e => e.Key.ToString()))
                {
                    writer.WriteStartElement("item");
                    writer.WriteAttributeString("name", entry.Key.ToString());
                    foreach (var source in entry.Value)
                        writer.WriteElementString("reason", source.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }
}
