using Common.Client.Helpers;
using Common.Client.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Common.Client.Models
{
    /// <summary>
    /// Base for one peer's clipboard sync. It announces local changes with a timestamped
    /// UpdateClipboardMessage, answers AskForClipboardMessage by streaming fragments, and hands
    /// incoming fragments to clipboardMessageHelper. Platform work such as reading, setting and
    /// pasting is left to subclasses.
    /// </summary>
    internal abstract class ClipboardManagerBase
    {
        // used to count incoming message fragments
        internal ClipboardMessageHelper clipboardMessageHelper;

        // initialize clipboard contents with timestamp at MinValue
        internal KeyValuePair<DateTime, ClipboardContents> CurrentClipboardContents;

        // initialize latestUpdateClipboardMessage with timestamp at minValue
        internal UpdateClipboardMessage LatestUpdateClipboardMessage;

        /// <summary>
        /// Key is the id of the request whose contents were last pulled from the peer.
        /// ClipboardChanged sends it with the next update and then resets it to Guid.Empty.
        /// </summary>
        internal KeyValuePair<Guid, UpdateClipboardMessage> CurrentClipboardRequest;

        /// <summary>
        /// One-shot flag, cleared on the first ClipboardChanged it suppresses. Set it before
        /// writing the clipboard locally so that a peer's contents are not echoed back as a new
        /// change.
        /// </summary>
        internal bool DisableNextClipboardUpdateCallback;

        // this variable is used to temporarily disable the next ctrl+v
        // remote support hook simulation when using the default Clipboard.setText and copyToClipboard handlers inside the handleMessage
        internal volatile bool DisableNextCtrlVHook;

        internal abstract bool EnableClipboardCallback { get; set; }

        internal FileUploadHelper UploadHelper;

        /// <summary>
        /// Maps a request id to the source that stops its fragment loop. The entry is removed when
        /// the loop ends, so a later cancel for that id finds nothing and returns false.
        /// </summary>
        internal ConcurrentDictionary<Guid, CancellationTokenSource> ClipboardRequestsCancellationTokens = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        // message sender
        internal Action<GenericMessage> SendMessage;

        #region Abstract behaviors

        internal abstract void LogDebug(string message);

        internal abstract void LogError(string message, Exception e = null);

        internal abstract void AddClipboardContentFilePath(string clipboardContentFilePath);

        internal abstract bool TryGetClipboardContents(string clipboardContentFilePath, out ClipboardContents contents, out string shortTextClipboard);

        internal abstract void RetrieveClipboardContent(UpdateClipboardMessage message);

        internal abstract void OnClipboardSyncCancelled();

        internal abstract void OnClipboardSyncProgress(float progression);

        internal abstract void OnClipboardSyncCompleted(ClipboardContents contents);

        internal abstract void Paste();

        internal abstract void SetClipboard(ClipboardContents contents);

        internal abstract void ResetClipboard();

        #endregion Abstract behaviors

        /// <summary>
        /// This method is called on clipboard change, whether the remote control is started or not
        /// </summary>
        /// <param name="clipboardContents"></param>
        /// <param name="shortTextClipboard"></param>
        internal void ClipboardChanged(ClipboardContents clipboardContents, string shortTextClipboard = null)
        {
            // Runs for every local change. Empty contents are not announced, and the current
            // request stays as it is.
            LogDebug($"On clipboard change!");

            // skip clipboard callback if flag is set
            if (DisableNextClipboardUpdateCallback)
            {
                LogDebug($"DisableNextClipboardUpdateCallback = true - skipping");
                DisableNextClipboardUpdateCallback = false;
                return;
            }

            // Only sync clipboard when clipboard if not empty
            if (clipboardContents.Contents.Count > 0)
            {
                LogDebug($"Clipboard syn is ON and clipboard is not empty");

                // get current creation time
                DateTime clipboardCreationTime = DateTime.UtcNow.AddMilliseconds(NetworkTimeHelper.TimeOffsetInMs);

                // set current clipboard infos
                CurrentClipboardContents = new KeyValuePair<DateTime, ClipboardContents>(clipboardCreationTime, clipboardContents);

                UpdateClipboardMessage updateClipboardMessage = new UpdateClipboardMessage(
                    clipboardCreationTime,
                    CurrentClipboardContents.Value.Id,
                    CurrentClipboardRequest.Key
                );

                LogDebug($"Updating relay updateclipboardmessage stack with message: {updateClipboardMessage}");

                // notify remote part about clipboard update
                SendMessage?.Invoke(updateClipboardMessage);

                // The short text goes out as a second message after the update and reuses the
                // update's ClipboardId, so the receiver can tie the two together.
                if (!string.IsNullOrEmpty(shortTextClipboard))
                {
                    // this is to fix a bug on horizon view for short text
                    ShortTextClipboardMessage shortTextClipboardMessage = new ShortTextClipboardMessage(
                        updateClipboardMessage.ClipboardId,
                        shortTextClipboard
                        );

                    SendMessage?.Invoke(shortTextClipboardMessage);
                }

                LogDebug($"Resetting current clipboard request");
                //reset current clipboard request so next clipboard update message received does not uses old clipboard reference
                CurrentClipboardRequest = new KeyValuePair<Guid, UpdateClipboardMessage>(Guid.Empty, null);
            }
        }

        /// <summary>
        /// Last-writer-wins. An equal or older CreatedAt is ignored, and only a newer one replaces
        /// LatestUpdateClipboardMessage and triggers ResetClipboard.
        /// </summary>
        internal void ProcessUpdateClipboardMessage(UpdateClipboardMessage updateClipboardMessage)
        {
            LogDebug($"Receiving update clipboard message: {updateClipboardMessage}");

            // if the current update clipboard message or they are not set or newer than the one received, refresh it as new interest is shown in them
            // might cause issue when having simultaneous clipboard update (String.Empty, and actual clipboard), reset the current or latest message if the received
            // message is of unsynchronized clipboard state
            if (this.LatestUpdateClipboardMessage == null || this.LatestUpdateClipboardMessage.CreatedAt < updateClipboardMessage.CreatedAt)
            {
                LogDebug($"Updating latest update clipboard message!");
                this.LatestUpdateClipboardMessage = updateClipboardMessage;

                // invoke an overridable function that resets the clipboard
                ResetClipboard();
            }
        }

        /// <summary>
        /// Returns true only when a live, not yet cancelled request was found. The running loop
        /// stops at its next fragment, so fragments already sent are not recalled.
        /// </summary>
        internal bool ProcessCancelClipboardRequestMessage(CancelClipboardRequestMessage cancelClipboardRequestMessage)
        {
            LogDebug($"Clipboard cancellation request received [id: {cancelClipboardRequestMessage.RequestId}]");

            if (this.ClipboardRequestsCancellationTokens.TryGetValue(cancelClipboardRequestMessage.RequestId, out CancellationTokenSource cts) && !cts.IsCancellationRequested)
            {
                this.LogDebug($"Cancelling clipboard request");

                cts.Cancel();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Serves contents only if ContentId matches the current clipboard, which refuses requests
        /// for stale clipboards. Returns before any fragment is sent, and sending continues on the
        /// thread pool.
        /// </summary>
        internal bool ProcessAskForClipboardMessage(AskForClipboardMessage askForClipboardMessage)
        {
            // if current clipboard message is null, or clipboard message ids are different, abort
            if (this.CurrentClipboardContents.Value == null || !this.CurrentClipboardContents.Value.Id.Equals(askForClipboardMessage.ContentId))
            {
                LogError($"Client [id: {askForClipboardMessage.SenderId}] ask for clipboard [id: {askForClipboardMessage.ContentId}] - quitting as it does not matches with current clipboard");
                return false;
            }

            LogDebug($"Client [id: {askForClipboardMessage.SenderId}] ask for clipboard [id: {askForClipboardMessage.ContentId}] - sending it");

            // converting file path to be sent to a uploader and compress directories
            this.CurrentClipboardContents.Value.PrepareForTransfer(this.UploadHelper);

            // if a zip has been created at CompressFile(), set its path to files paths to be deleted after copy
            if (this.CurrentClipboardContents.Value.Contents.TryGetValue(ClipboardContentType.Files, out ClipboardContent clipboardContent))
            {
                this.AddClipboardContentFilePath(clipboardContent.ContentFilePath);
            }

            CancellationTokenSource requestCancellationTokenSource = new CancellationTokenSource();
            // TryAdd ignores a duplicate RequestId. The second loop then runs with a source that
            // no cancel message can reach.
            this.ClipboardRequestsCancellationTokens.TryAdd(askForClipboardMessage.RequestId, requestCancellationTokenSource);

            // asynchronously send clipboard fragments, of the contents prepared above even if the
            // clipboard changes before the work item runs
            var clipboardContents = this.CurrentClipboardContents.Value;
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // send clipboard text in multiple packets if it is too heavy to send at once
                foreach (ClipboardFragmentMessage clipboardFragment in clipboardContents.GetFragmentMessages())
                {
                    // Cancellation is checked per fragment, so at most the fragment in flight is
                    // sent after a cancel.
                    if (requestCancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    // associate clipboard fragment with request
                    clipboardFragment.RequestId = askForClipboardMessage.RequestId;

                    this.SendMessage?.Invoke(clipboardFragment);
                }

                this.ClipboardRequestsCancellationTokens.TryRemove(askForClipboardMessage.RequestId, out CancellationTokenSource cts);
            });

            return true;
        }

        /// <summary>
        /// Accepts only fragments whose RequestId matches the helper's current request. Returns
        /// false when there is no helper, the request ids differ, the helper is cancelled, or the
        /// queue rejects the fragment.
        /// </summary>
        internal bool ProcessClipboardFragmentMessage(ClipboardFragmentMessage clipboardFragmentMessage)
        {
            // clipboard fragment message does not match
            if (this.clipboardMessageHelper == null || !this.clipboardMessageHelper.RequestId.Equals(clipboardFragmentMessage.RequestId))
            {
                this.LogError($"The clipboard message received is not for the current clipboard message helper");
                return false;
            }

            // no need to process message if the clipboard message helper has been cancelled remotely or locally
            if (this.clipboardMessageHelper.IsCancelled)
            {
                this.LogDebug($"clipboard message helper has been cancelled - skipping");
                return false;
            }

            // add packet to helper's queue
            return this.clipboardMessageHelper.ClipboardFragmentMessages.TryAdd(clipboardFragmentMessage);
        }
    }
}
