/*
 * Writes a DataSet, schema included, as XML through GZip and returns the compressed bytes.
 */
using System.Data;
using System.IO;
using System.IO.Compression;

namespace Telrino.Common.Data
{
    public static class CompressionUtils
    {
        public static byte[] CompressDataSet(DataSet ds)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    ds.WriteXml(gz, XmlWriteMode.WriteSchema);
                }
                // Read only after the GZip stream is disposed, which flushes its final compressed
                // block into ms.
                return ms.ToArray();
            }
        }
    }
}
