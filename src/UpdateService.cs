using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;

namespace VallaVik
{
    internal sealed class DownloadProgressInfo
    {
        public DownloadProgressInfo(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; }

        public long TotalBytes { get; }

        public int Percent
        {
            get
            {
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                // A non-positive total reads as 0. Otherwise the value is rounded and capped at
                // 100. For example, 512 of 2048 bytes gives 25, and 2 of 3 gives 67.
                return (int)Math.Min(100, Math.Round((double)BytesReceived * 100 / TotalBytes));
            }
        }
    }

    internal sealed class UpdateResult
    {
        private UpdateResult(bool success, string userMessage)
        {
            Success = success;
            UserMessage = userMessage;
        }

        public bool Success { get; }

        public string UserMessage { get; }

        /// <summary>
        /// Success carries an empty message. Only Fail supplies text for the user.
        /// </summary>
        public static UpdateResult Ok()
        {
            return new UpdateResult(true, string.Empty);
        }

        public static UpdateResult Fail(string userMessage)
        {
            return new UpdateResult(false, userMessage);
        }
    }
}
