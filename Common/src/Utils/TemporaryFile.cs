/*
 * Owns one file written to the system temp directory and deletes it on Dispose, or in the
 * finalizer if Dispose is never called. CreateTemporaryFile is the only way to get an instance,
 * since the constructor is private.
 */
using System;
using System.IO;

using NLog;

namespace Common.Utils
{
    public class TemporaryFile : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public string Path { get; private set; }

        private TemporaryFile(string path)
        {
            this.Path = path;
        }

        ~TemporaryFile()
        {
            this.Cleanup();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.Cleanup();
        }

        public static TemporaryFile CreateTemporaryFile(byte[] content, string suffix = null)
        {
            string tempPath = System.IO.Path.GetTempPath();
            TemporaryFile tempFile = null;

            try
            {
                // The file name is a new GUID plus the optional suffix, such as ".pdf". If that
                // path already exists, no file is written and null is returned.
                string tempFileName = $"{Guid.NewGuid().ToString()}{suffix ?? "" }";
                string path = System.IO.Path.Combine(tempPath, tempFileName);

                if (!File.Exists(path))
                {
                    tempFile = new TemporaryFile(path);
                    File.WriteAllBytes(tempFile.Path, content);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to create temporary file: {0}", e.Message);
                // Disposing a half-created instance deletes any partly written file before null is
                // returned.
                tempFile?.Dispose();
                tempFile = null;
            }

            return tempFile;
        }

        /// <summary>
        /// Logs and swallows delete failures, so Dispose and the finalizer never throw. Repeated
        /// calls do no harm, because deleting a missing file does not throw.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (this.Path != null)
                {
                    File.Delete(this.Path);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to remove temporary file {0}: {1}", this.Path, e.Message);
            }
        }
    }
}
