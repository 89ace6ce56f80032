using System;
using System.IO;
using System.Threading;

namespace Common.Client.Helpers
{
    public static class ConcurrencyHelper
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Runs action while holding filePath + ".lock" open exclusively, so that no other thread
        /// or process runs an action on the same file at the same time. Waits up to ten seconds for
        /// the lock, then throws TimeoutException.
        /// </summary>
        public static void ExecuteWithFileLocked(string filePath, Action action)
        {
            var lockFilePath = Path.GetFullPath(filePath) + ".lock";
            Directory.CreateDirectory(Path.GetDirectoryName(lockFilePath));

            var waitUntil = DateTime.UtcNow + LockTimeout;
            while (true)
            {
                FileStream lockStream;
                try
                {
                    lockStream = new FileStream(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < waitUntil)
                {
                    Thread.Sleep(20);
                    continue;
                }
                catch (IOException e)
                {
                    throw new TimeoutException($"Cannot lock {filePath}", e);
                }

                using (lockStream)
                {
                    action();
                    return;
                }
            }
        }
    }
}
