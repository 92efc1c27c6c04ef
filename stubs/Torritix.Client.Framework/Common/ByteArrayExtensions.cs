// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Torritix.Client.Framework.Common
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Rebuilds an object that BinaryFormatter serialized into these bytes.
        /// </summary>
        public static T FromByteArray<T>(this byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
