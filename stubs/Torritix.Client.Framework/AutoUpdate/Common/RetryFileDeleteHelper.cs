// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
using System.IO;
using System.Threading;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    public static class RetryFileDeleteHelper
    {
        private const int Attempts = 5;
        private const int DelayMilliseconds = 1000;

        /// <summary>
        /// Deletes the file, trying again a few times while it is still in use.
        /// </summary>
        public static void FileDelete(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Delete(path);
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(DelayMilliseconds);
                }
            }
        }
    }
}
