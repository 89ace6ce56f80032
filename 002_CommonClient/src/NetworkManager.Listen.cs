/*
 * Receives the relay server's traffic for NetworkManager. Listen loops on the stream, and
 * ProcessRelayMessage acts on each parsed message by its type before passing it on to the message
 * processor. The two upload methods build incoming files in the files dictionary keyed by upload
 * id. A finished file may also be copied into memory for the helpdesk note, against a size total
 * kept for the whole session. isListening is shared state: clearing it, from elsewhere or on a
 * refusal from the relay, ends the loop without a reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Common.Client.Messages;
using Common.Client.Models;

namespace Common.Client
{
    public partial class NetworkManager
    {
        /// <summary>
        /// Reads the relay's messages until the connection ends. Every message read counts as a
        /// keep-alive for the watchdog. Uploads are written where the file upload helper says,
        /// chat and status lines go to their displays, and every parsed message goes to the
        /// message processor. When the relay ends the connection while still listening, the
        /// reconnect timer takes over.
        /// </summary>
        private void Listen()
        {
            // Captured once so that, if Stream is replaced by a reconnect while this loop runs,
            // the final check can tell that this old connection ended rather than the new one.
            var stream = Stream;
            LastKeepAlive = DateTime.Now;
            // Removing before adding keeps the handler attached only once, however many times
            // Listen runs.
            checkLastKeepAliveTimer.Elapsed -= CheckLastKeepAlive;
            checkLastKeepAliveTimer.Elapsed += CheckLastKeepAlive;
            checkLastKeepAliveTimer.Start();

            try
            {
                while (isListening)
                {
                    var rawMessage = GenericMessage.Read(stream, out int bytesRead, (content, args) => log.Debug(content));
                    // Fewer bytes than a header means the stream closed or broke off; the loop
                    // ends and the reconnect check below decides what follows.
                    if (bytesRead < GenericMessage.CommonHeaderLength)
                    {
                        break;
                    }

                    // Counts the bytes of the read call and refreshes the keep-alive whether or
                    // not the message then parses.
                    NbBytesDownloaded += bytesRead;
                    LastKeepAlive = DateTime.Now;

                    // A message that does not parse is skipped without ending the loop.
                    if (GenericMessage.TryParse(rawMessage, stream, bytesRead, out var message))
                    {
                        ProcessRelayMessage(message);
                    }
                }
            }
            catch (Exception e)
            {
                // Once isListening is false, an exception ends the loop without being logged.
                if (isListening)
                {
                    log.Error("An error occurred while listening to the relay server", e);
                }
            }
            finally
            {
                // Stopped on every exit path, so the watchdog no longer checks a connection that
                // has ended.
                checkLastKeepAliveTimer.Stop();
            }

            // tryReconnect is raised only while listening is still wanted and no newer stream has
            // replaced this one.
            if (isListening && stream == Stream)
            {
                log.Warn("Connection to the relay server lost");
                tryReconnect = true;
            }
        }

        private void ProcessRelayMessage(GenericMessage message)
        {
            // Handled types get their side effect first; every message, handled or not, then goes
            // to the message processor.
            switch (message)
            {
                case UploadMessage uploadMessage:
                    ReceiveUploadCommand(uploadMessage);
                    break;
                case UploadFileMessage uploadFileMessage:
                    ReceiveFilePart(uploadFileMessage);
                    break;
                case ChatMessage chatMessage:
                    chatMessageDisplayer?.DisplayChatMessage(chatMessage);
                    break;
                case SharerHasLeftMessage sharerHasLeftMessage:
                    statusMessageDisplayer?.DisplayStatusMessage(sharerHasLeftMessage.GetText());
                    break;
                case SharerSessionSwitchMessage sharerSessionSwitchMessage:
                    statusMessageDisplayer?.DisplayStatusMessage(sharerSessionSwitchMessage.GetTextReason());
                    break;
                case CannotCaptureSessionMessage cannotCaptureSessionMessage:
                    statusMessageDisplayer?.DisplayStatusMessage(cannotCaptureSessionMessage.GetText());
                    break;
                case CannotConnectMessage cannotConnectMessage:
                    statusMessageDisplayer?.DisplayStatusMessage(cannotConnectMessage.GetTextReason());
                    // The relay refused this client: stop listening, and do not reconnect.
                    isListening = false;
                    break;
            }

            messageProcessor?.ProcessMessage(message);
        }

        private void ReceiveUploadCommand(UploadMessage uploadMessage)
        {
            // A new command for an upload id closes and forgets any file still open under it, so
            // both Cancel and a repeated Send end the earlier transfer.
            if (files.TryRemove(uploadMessage.UploadId, out var previousFile))
            {
                previousFile.Dispose();
            }

            if (UploadAction.Send.Equals(uploadMessage.Action))
            {
                // The destination depends on this client's role and on whether the file is meant
                // for the clipboard.
                var destinationFilePath = fileUploadHelper.GetFileUploadDestinationFilePath(info.Role, uploadMessage.FileName, uploadMessage.IsForClipboard);
                files[uploadMessage.UploadId] = new UploadedFile(uploadMessage.UploadId, uploadMessage.FileName, uploadMessage.FileLength, destinationFilePath);
            }
        }

        private void ReceiveFilePart(UploadFileMessage uploadFileMessage)
        {
            // Parts for an unknown or cancelled upload id are ignored.
            if (!files.TryGetValue(uploadFileMessage.UploadId, out var uploadedFile))
            {
                return;
            }

            bool isComplete;
            try
            {
                // AppendData returns true once the file is complete.
                isComplete = uploadedFile.AppendData(uploadFileMessage);
            }
            catch (Exception e)
            {
                // A failed write abandons the upload, and later parts for this id are then
                // ignored.
                log.Error($"An error occurred while receiving {uploadedFile.Filename}", e);
                files.TryRemove(uploadFileMessage.UploadId, out _);
                uploadedFile.Dispose();
                return;
            }

            if (isComplete)
            {
                files.TryRemove(uploadFileMessage.UploadId, out _);
                // Disposed before KeepAsHelpdeskAttachment reads the file back from its
                // destination path.
                uploadedFile.Dispose();
                KeepAsHelpdeskAttachment(uploadedFile);
            }
        }

        /// <summary>
        /// While a helpdesk is set for the session, received files with an accepted extension are
        /// kept for the helpdesk note, up to 20 MB for all of them together.
        /// </summary>
        private void KeepAsHelpdeskAttachment(UploadedFile uploadedFile)
        {
            // For example, with 15 MB already kept, an 8 MB file is skipped because 23 MB is over
            // the limit, while a later 5 MB file is still added.
            if (!info.IsFreshdeskSet
                || !Regex.IsMatch(uploadedFile.Filename, AcceptedExtensionsInFreshdeskAttachmentPattern)
                || helpdeskAttachmentsCurrentSize + uploadedFile.Length > MaxFileLengthAsHelpdeskAttachment)
            {
                return;
            }

            // The whole file is read into memory and kept with its name.
            helpdeskAttachments.Add(new KeyValuePair<string, byte[]>(uploadedFile.Filename, File.ReadAllBytes(uploadedFile.DestinationFilePath)));
            helpdeskAttachmentsCurrentSize += uploadedFile.Length;
        }
    }
}
