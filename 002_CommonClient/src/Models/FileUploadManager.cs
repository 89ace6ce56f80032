/*
 * Uploads a list of files over a NetworkManager, with one thread-pool work item per file. Each
 * item announces its file with an UploadMessage and then sends it as numbered UploadFileMessage
 * parts. All workers share one cancellation token, one CountdownEvent that tracks completion, and
 * two byte counters from which PercentageProgress is computed. IsBusy reflects work only after
 * StartUploading has run, and Cancel stops every file still sending at its next part.
 */
using Common.Client.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Common.Client.Models
{
    public class FileUploadManager
    {
        public List<string> filesPathToUpload;
        public NetworkManager networkManager;
        public Action<string> LogError;
        public Action<int> OnProgress;

        // tracking logic
        public long currentSentBytesRatio;
        /// <summary>
        /// Grows as each worker opens its file, so PercentageProgress can fall: after a 100-byte
        /// file is fully sent it reads 100, and once a 300-byte file is counted it reads 25.
        /// </summary>
        public long totalBytesToSend = 0;
        /// <summary>
        /// False before StartUploading and after every work item has signalled; an empty file list
        /// gives a count of zero, which is already set, so the manager is never busy.
        /// </summary>
        public bool IsBusy { get => this.countdownEvent == null ? false : !this.countdownEvent.IsSet; }
        public double PercentageProgress => this.totalBytesToSend == 0 ? 0 : (double)Interlocked.Read(ref this.currentSentBytesRatio) / Interlocked.Read(ref this.totalBytesToSend) * 100;

        // controlling logic
        public CancellationTokenSource uploaderCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Created by StartUploading with one count per path; each worker signals it once in its
        /// finally block, whatever the outcome.
        /// </summary>
        private CountdownEvent countdownEvent;

        public FileUploadManager(NetworkManager networkManager, List<string> filesPathToUpload, Action<string> errorLogger = null)
        {
            this.networkManager = networkManager;
            this.filesPathToUpload = filesPathToUpload;
            // Without a logger, errors are written to the console.
            this.LogError = errorLogger == null ? Console.WriteLine : errorLogger;
        }

        public void Cancel()
        {
            // Cancels the shared token, so each running worker sends a Cancel message and stops
            // before its next part; workers that have not started yet announce their file and then
            // stop before the first part.
            this.uploaderCancellationTokenSource.Cancel();
        }

        public void StartUploading()
        {
            this.countdownEvent = new CountdownEvent(this.filesPathToUpload.Count);

            foreach (string filePathToUpload in this.filesPathToUpload)
            {
                // Each file gets its own item carrying the shared token and its path; the thread
                // pool decides the order in which files are sent.
                ThreadPool.QueueUserWorkItem(this.SendFileCallback, new FileUploadQueueItem()
                {
                    Token = this.uploaderCancellationTokenSource.Token,
                    FilePathToUpload = filePathToUpload,
                });
            }
        }

        // this function will be spawned asynchronously for each related file to upload
        private void SendFileCallback(object state)
        {
            FileUploadQueueItem queueItem = state as FileUploadQueueItem;

            try
            {
                if (queueItem == null)
                {
                    return;
                }

                // A missing file is logged and ends this worker; the finally block still signals
                // the countdown.
                FileInfo fileInfo = new FileInfo(queueItem.FilePathToUpload);

                if (!fileInfo.Exists)
                {
                    this.LogError?.Invoke($"Cannot find {queueItem.FilePathToUpload}");
                    return;
                }

                using (FileStream fileStream = new FileStream(queueItem.FilePathToUpload, FileMode.Open, FileAccess.Read))
                {
                    long totalLength = fileStream.Length;
                    if (totalLength > long.MaxValue)
                    {
                        throw new ApplicationException("cannot upload file " + queueItem.FilePathToUpload + " because file size limit exceeded by " + networkManager.fileUploadHelper.StrFormatByteSize(totalLength - long.MaxValue) + ".");
                    }
                    networkManager.chatMessageDisplayer.DisplayChatMessage(new ChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadingFile") + " " + queueItem.FilePathToUpload.Replace("#RS.tar.gz", "")), false);

                    // Throws before counting the file when adding its length would overflow the
                    // shared total; the exception is caught below and only this file is skipped.
                    if (totalBytesToSend > (long.MaxValue - totalLength))
                    {
                        throw new ApplicationException("cannot upload file " + queueItem.FilePathToUpload + " because total file size limit exceeded: " + networkManager.fileUploadHelper.StrFormatByteSize(int.MaxValue) + ".");
                    }

                    Interlocked.Add(ref this.totalBytesToSend, totalLength);

                    // This id ties together the announcement, every part and a possible cancel
                    // message; a new Random is drawn for each file.
                    int uploadId = new Random().Next();

                    UploadMessage uploadMessage = new UploadMessage(UploadAction.Send, uploadId, totalLength, fileInfo.Name);
                    this.networkManager.SendMessage(uploadMessage);

                    // set chunk size (must not exceed 65535 because of UDP)
                    byte[] block = new byte[UploadFileMessage.MaxFilePartLength];
                    int currentLength;
                    int fileSent = 0;

                    // 2022/02/03: removed condition "fileSent < int.MaxValue" because some very big files (>2GB) can contain more bytes than the max value of an int32
                    for (int i = 0; i < Math.Max(1, Convert.ToInt32(Math.Ceiling((double)totalLength / block.Length))); i++)
                    {
                        // cancel upload if cancellation has been requested
                        if (queueItem.Token.IsCancellationRequested)
                        {
                            // Carries the same id and size as the announcement, so the receiver
                            // can match the cancel to the upload in progress.
                            UploadMessage cancelUploadMessage = new UploadMessage(UploadAction.Cancel, uploadId, totalLength, fileInfo.Name);
                            this.networkManager.SendMessage(cancelUploadMessage);

                            networkManager.chatMessageDisplayer.DisplayChatMessage(new ChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadCancelledForFile") + " " + fileInfo.Name.Replace("#RS.tar.gz", "")), false);
                            return;
                        }

                        // Reads up to one buffer; the copy that follows trims the part to the
                        // bytes actually read, so a short final part carries no stale bytes from
                        // the previous read.
                        currentLength = fileStream.Read(block, 0, block.Length);

                        byte[] data = new byte[currentLength];
                        Buffer.BlockCopy(block, 0, data, 0, currentLength);

                        // Parts are numbered from 1. The loop runs ceil(length / buffer size)
                        // times, at least once, so a file of two and a half buffers goes out as
                        // parts 1 to 3 and an empty file as one empty part.
                        UploadFileMessage uploadFileMessage = new UploadFileMessage(uploadId, i + 1, data, currentLength);
                        this.networkManager.SendMessage(uploadFileMessage);

                        fileSent += currentLength;

                        Interlocked.Add(ref currentSentBytesRatio, currentLength);

                        // fire OnProgress event for SenderNetworkManager
                        this.OnProgress?.Invoke((int)Math.Floor(this.PercentageProgress));
                    }
                    // for memory files, Read() returns 0 which means progress will be stuck waiting to finish
                    if (totalLength == 0)
                    {
                        // An empty file adds no bytes to the counters, so 100 is reported
                        // explicitly.
                        this.OnProgress?.Invoke(100);
                    }
                    // The "#RS.tar.gz" suffix is removed from names shown in chat, so
                    // "docs#RS.tar.gz" appears as "docs".
                    networkManager.chatMessageDisplayer.DisplayChatMessage(new ChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadCompletedForFile") + " " + fileInfo.Name.Replace("#RS.tar.gz", "")), false);
                }
            }
            catch (Exception e)
            {
                // Any exception ends only this file's upload, and only its message is logged.
                this.LogError?.Invoke($"An error occurred while uploading [{queueItem.FilePathToUpload}]: {e.Message}");
            }
            finally
            {
                this.countdownEvent.Signal();
            }
        }

        /// <summary>
        /// State handed to each work item.
        /// </summary>
        internal class FileUploadQueueItem
        {
            internal CancellationToken Token;
            internal string FilePathToUpload;
        }
    }
}
