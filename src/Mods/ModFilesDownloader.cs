/*
 * Downloads the compressed archives for mod files that are not yet in a local archive folder, and
 * passes every file entry on to the unpacker. Add deduplicates entries by full-file hash: the
 * first entry for a hash is queued and counted, and later ones wait in repeatedFiles until
 * FinishRunST forwards them. RunInternal drains the queue. Entries whose archive already exists
 * are forwarded at once, and the rest are grouped into batches of about 16 MiB, each fetched with
 * one POST to the storage API. Archives are stored as XX\YY\hash.gz under archPath, where XX and
 * YY are the first two hex pairs of the hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Communication;
using static Communication.ModContent;
using System.Collections.Concurrent;
using Serilog;

namespace LantaDor.Mods
{
    class ModFilesDownloader : PipelineProcessor<KeyValuePair<string, FileDescription>, KeyValuePair<string,FileDescription>>
    {
        private const int megabit = 131072;

        /// <summary>
        /// Root of the sharded .gz archive store; ModFilesUnpacker builds its archive paths with
        /// the same layout.
        /// </summary>
        public string archPath;
        object createDirLocker = new object();
        object updStatLocker = new object();
        /// <summary>
        /// Bytes received since the last speed report; it is increased with Interlocked and reset
        /// under updStatLocker.
        /// </summary>
        long downloadedSinceLastSpdUpd;
        Stopwatch downloadSW;
        /// <summary>
        /// Hashes already queued for download; the stored value is the entry's relative path and is
        /// never read here.
        /// </summary>
        private ConcurrentDictionary<Id32, object> uniqueFiles = new ConcurrentDictionary<Id32, object>();
        private ConcurrentBag<KeyValuePair<string, FileDescription>> repeatedFiles = new ConcurrentBag<KeyValuePair<string, FileDescription>>();
        /// <summary>
        /// Total number of attempts per batch in GetMultipleFiles, counting the first one.
        /// </summary>
        private int connRetryCount = 20;

        public ModFilesDownloader(string archPath, ModFilesUnpacker output)
        {
            Name = "DownloadFiles";
            this.archPath = archPath;
            this.output = output;
        }

        protected override void RunInternal()
        {
            // Download speed is measured from this stopwatch, which UpdateSpdStats restarts after
            // each report.
            downloadSW = Stopwatch.StartNew();

            var downloadLinks = new List<string>();
            var chunksBuf = new List<KeyValuePair<string, FileDescription>>();
            var buffer = new byte[32768];
            // Each pass builds one batch. A pass can only end without a break once the input is
            // completed and drained, so the first pass with nothing to download ends the loop.
            do
            {
                chunksBuf.Clear();
                downloadLinks.Clear();
                var chunkLength = 0;
                foreach (var chunk in inputData.GetConsumingEnumerable())
                {
                    // The check also creates the shard folder, so the later write has a directory
                    // to go into.
                    if (CheckFileNeedsDownloading(chunk, out var tmpChunkPath))
                    {
                        chunksBuf.Add(chunk);
                        downloadLinks.Add(tmpChunkPath);
                        // The size is estimated from the number of chunk hashes times ChunkSize,
                        // not from the real archive length. The batch closes as soon as the
                        // estimate passes 16777216 bytes, so a batch can overshoot by one file.
                        chunkLength += chunk.Value.fileChunkHash.Count * ChunkSize;
                        if (chunkLength > 1024 * 1024 * 16)
                            break;
                    }
                    else
                    {
                        // Files already archived count as done at once and reach output ahead of
                        // the batch still being built.
                        Interlocked.Increment(ref curCount);
                        output.Add(chunk);
                    }
                }
                // Batch entries are forwarded only after GetMultipleFiles returns, which happens
                // only when every file in the batch has been written, so no entry points at a
                // partly written archive.
                GetMultipleFiles(chunksBuf, downloadLinks, buffer);
                foreach (var chunk in chunksBuf)
                {
                    this.output.Add(chunk);
                }
            }
            while (downloadLinks.Count > 0);
        }

        private void GetMultipleFiles(List<KeyValuePair<string, FileDescription>> files, List<string> filePathes, byte[] buffer)
        {
            // Keeps the last failure so it can be rethrown once every attempt has failed.
            WebException savedE = null;
            var request = new MemoryStream();
            var writer = new Serializer(request);
            // The request body is the file count followed by each full-file hash, in the same
            // order as filePathes; the response is read back in that order.
            writer.Write(files.Count);
            foreach (var file in files)
            {
                writer.Write(new Id32(file.Value.fullFileHash));
            }

            for (int n = 0; n < connRetryCount; n++)
            {
                if (n > 0)
                {
                    // Linear back-off before attempt n: 200 ms, 400 ms and so on, up to 3800 ms
                    // before the twentieth attempt, which adds up to 38 s of waiting.
                    Thread.Sleep(n * 200);
                }
                try
                {
                    // Rewinds the request body, because an earlier attempt already copied it to
                    // its end.
                    request.Position = 0;
                    using (var response = GetStreamResponse(Server.SiteAddr + "api/GetStorageFiles", "POST", request))
                    {
                        var stream = response.GetResponseStream();
                        var reader = new Deserializer(stream);

                        foreach (var filePath in filePathes)
                        {
                            // Each file in the response is an Int64 length followed by exactly
                            // that many bytes.
                            var length = reader.ReadInt64();
                            // The file buffer is capped at 32 KiB and kept at 1 or more, even for
                            // an empty file.
                            using (var filestream = new FileStream(archPath + "\\" + filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, (int)Math.Min(length == 0 ? 1 : length, 32768)))
                            {
                                for (var bytes = 0L; bytes < length;)
                                {
                                    var readBytes = (int)Math.Min(length - bytes, 32768);
                                    readBytes = stream.Read(buffer, 0, readBytes);
                                    if (readBytes > 0)
                                    {
                                        filestream.Write(buffer, 0, readBytes);
                                        UpdateSpdStats(readBytes);
                                    }
                                    else
                                        throw new WebException("The answer ended before the whole file", WebExceptionStatus.ConnectionClosed);
                                    bytes += readBytes;
                                }
                            }
                            Interlocked.Increment(ref curCount);
                        }
                        return;
                    }
                }
                catch (WebException savedException)
                {
                    savedE = savedException;
                    Log.Error(savedException, "Error while downloading mod files");
                }

            }

            throw savedE;
        }

        private WebResponse GetStreamResponse(string addr, string method, Stream requestBody = null)
        {
            // The body is copied from its current position, and the returned response must be
            // disposed by the caller.
            var webRequest = WebRequest.Create(addr);
            webRequest.Method = method;
            if (requestBody != null)
            {
                using var stream = webRequest.GetRequestStream();
                requestBody.CopyTo(stream);
                stream.Flush();
            }
            return webRequest.GetResponse();
        }

        private bool CheckFileNeedsDownloading(KeyValuePair<string, FileDescription> file, out string filePath)
        {
            var hex = new Id32(file.Value.fullFileHash).ToHEXString();
            filePath = hex.Substring(0, 2) + "\\" + hex.Substring(2, 2) + "\\" + hex + ".gz";
            CheckFolder(archPath + "\\" + hex.Substring(0, 2) + "\\" + hex.Substring(2, 2));

            return !File.Exists(archPath + "\\" + filePath);
        }

        private void UpdateSpdStats(long downloadedBytes)
        {
            Interlocked.Add(ref downloadedSinceLastSpdUpd, downloadedBytes);
            // A report is made once more than 1 MiB (1024*1024*8/8 bytes) has built up. The check
            // is repeated inside the lock, so only one thread reports and resets the counter.
            if (downloadedSinceLastSpdUpd > 1024 * 1024 * 8 / 8)
            {
                lock (updStatLocker)
                {
                    if (downloadedSinceLastSpdUpd > 1024 * 1024 * 8 / 8)
                    {
                        // Speed is bytes times 8 divided by elapsed seconds; for example, 2 MiB in
                        // 0.5 s gives 2097152*8/0.5 = 33554432 before formatting.
                        Operation = ResourceService.GetString("DownloadSpeed") + " " + (downloadedSinceLastSpdUpd * 8 / downloadSW.Elapsed.TotalSeconds).BytesLengthToString() + "it/s";
                        downloadedSinceLastSpdUpd = 0;
                        downloadSW.Restart();
                    }
                }
            }
        }

        private void CheckFolder(string folder)
        {
            // The lock is taken only when the folder looks missing, and the check is repeated
            // inside it.
            if (!Directory.Exists(folder))
            {
                lock (createDirLocker)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
            }
        }

        protected override void FinishRunST()
        {
            // Duplicate entries never enter the download queue and are forwarded here; they rely
            // on the archive fetched for the first entry with the same hash.
            foreach (var file in repeatedFiles)
            {
                output.Add(file);
            }
        }

        public override void Add(KeyValuePair<string, FileDescription> file)
        {
            // TryAdd succeeds only for the first entry with a given hash, so totalCount counts
            // unique hashes, not all entries.
            if (uniqueFiles.TryAdd(new Id32(file.Value.fullFileHash), file.Key))
            {
                Interlocked.Increment(ref totalCount);
                this.inputData.Add(file);
            }
            else
            {
                repeatedFiles.Add(file);
            }
        }
    }
}
