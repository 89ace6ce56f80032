/*
 * Reassembles clipboard transfers that arrive as fragment messages, on a dedicated background
 * thread that the constructor starts at once. Producers add fragments to the public queue, and the
 * thread takes them one at a time. Each fragment is merged into a partial content keyed by content
 * id and content type, and those partial contents are grouped per content id. After every fragment
 * the thread reports the group's progress. Once the group reports IsRestored, it hands the group
 * to the completion callback and discards both caches for that id. Stop cancels the loop and waits
 * briefly for the thread to finish.
 */
using Common.Client.Messages;
using Common.Client.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Common.Client.Helpers
{
    public class ClipboardMessageHelper
    {
        public Guid RequestId { get; private set; }

        /// <summary>
        /// Callers add fragments here, and the background thread is the only consumer; because the
        /// collection wraps a ConcurrentQueue, fragments are taken in the order they were added.
        /// </summary>
        public BlockingCollection<ClipboardFragmentMessage> ClipboardFragmentMessages = new BlockingCollection<ClipboardFragmentMessage>(new ConcurrentQueue<ClipboardFragmentMessage>());

        /// <summary>
        /// Partial contents keyed by content id plus content type, so fragments of different
        /// formats in the same transfer accumulate separately.
        /// </summary>
        private ConcurrentDictionary<KeyValuePair<Guid, ClipboardContentType>, ClipboardContent> CurrentClipboardSubContents = new ConcurrentDictionary<KeyValuePair<Guid, ClipboardContentType>, ClipboardContent>();

        /// <summary>
        /// Groups the partial contents of one transfer by content id; an entry lives until that
        /// group reports IsRestored.
        /// </summary>
        private ConcurrentDictionary<Guid, ClipboardContents> CurrentClipboardContents = new ConcurrentDictionary<Guid, ClipboardContents>();

        private Action<string> log;

        private Action<ClipboardContents> OnClipboardContentsCompleted;

        private Action<float> OnClipboardContentsProgress;

        private readonly CancellationTokenSource cancellationTokenSource;

        private Thread ProcessClipboardFragmentMessagesThread;

        public ClipboardMessageHelper(Guid requestId, Action<string> log, Action<ClipboardContents> clipboardContentsCompleted, Action<float> clipboardContentsProgress)
        {
            cancellationTokenSource = new CancellationTokenSource();
            RequestId = requestId;
            this.log = log;
            OnClipboardContentsCompleted = clipboardContentsCompleted;
            OnClipboardContentsProgress = clipboardContentsProgress;
            // As a background thread, it does not keep the process alive if Stop is never called.
            ProcessClipboardFragmentMessagesThread = new Thread(() => ProcessClipboardFragmentMessages())
            {
                IsBackground = true,
                Name = "Process clipboard fragment messages thread"
            };
            ProcessClipboardFragmentMessagesThread.Start();
        }

        public void Stop()
        {
            if (cancellationTokenSource != null)
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            }

            if (ProcessClipboardFragmentMessagesThread != null)
            {
                // Waits at most one second for the loop to notice cancellation; if a callback is
                // still running, Stop returns anyway.
                ProcessClipboardFragmentMessagesThread.Join(1000);
            }
        }

        public bool IsCancelled { get { return cancellationTokenSource.IsCancellationRequested; } }

        private void ProcessClipboardFragmentMessages()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Blocks until a fragment arrives; cancelling the token makes Take throw
                    // OperationCanceledException, which is caught below.
                    ClipboardFragmentMessage clipboardFragmentMessage = ClipboardFragmentMessages.Take(cancellationTokenSource.Token);
                    ClipboardContents currentClipboardContents = null;
                    ClipboardContent currentClipboardSubContent = null;

                    var contentTypeAndId = new KeyValuePair<Guid, ClipboardContentType>(clipboardFragmentMessage.ContentId, clipboardFragmentMessage.ContentType);
                    if (!CurrentClipboardSubContents.TryGetValue(contentTypeAndId, out currentClipboardSubContent))
                    {
                        // The first fragment for a given id and type creates the partial content;
                        // later fragments are merged into that same object through Restore.
                        currentClipboardSubContent = new ClipboardContent(clipboardFragmentMessage);
                        CurrentClipboardSubContents.TryAdd(contentTypeAndId, currentClipboardSubContent);
                    }
                    else
                    {
                        currentClipboardSubContent.Restore(clipboardFragmentMessage);
                    }

                    if (!CurrentClipboardContents.TryGetValue(clipboardFragmentMessage.ContentId, out currentClipboardContents))
                    {
                        currentClipboardContents = new ClipboardContents(currentClipboardSubContent);
                        CurrentClipboardContents.TryAdd(clipboardFragmentMessage.ContentId, currentClipboardContents);
                    }
                    // The dictionaries hold the same object, so the group always sees fragments
                    // merged later by Restore, even when this add is skipped for a type that is
                    // already present.
                    currentClipboardContents.Contents.TryAdd(currentClipboardSubContent.Type, currentClipboardSubContent);

                    if (OnClipboardContentsProgress != null)
                    {
                        // Progress is reported for every fragment, including the one that
                        // completes the group.
                        OnClipboardContentsProgress(currentClipboardContents.PercentProgression);
                    }

                    if (currentClipboardContents.IsRestored)
                    {
                        if (OnClipboardContentsCompleted != null)
                        {
                            OnClipboardContentsCompleted(currentClipboardContents);
                        }
                        // Removes every possible content type for this id, because the group may
                        // hold any combination of types.
                        var allContentTypes = (ClipboardContentType[])Enum.GetValues(typeof(ClipboardContentType));
                        foreach (var contentType in allContentTypes)
                        {
                            var contentKeyPair = new KeyValuePair<Guid, ClipboardContentType>(currentClipboardContents.Id, contentType);
                            if (CurrentClipboardSubContents.ContainsKey(contentKeyPair))
                            {
                                ClipboardContent clipboardContent;
                                CurrentClipboardSubContents.TryRemove(contentKeyPair, out clipboardContent);
                            }
                        }
                        {
                            ClipboardContents clipboardContent;
                            CurrentClipboardContents.TryRemove(currentClipboardContents.Id, out clipboardContent);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // After this catch the loop condition sees the cancellation, and the thread
                    // ends.
                    log($"Clipboard fragment message processor has been cancelled");
                }
                catch (Exception e)
                {
                    // Any other error is only logged, and the loop goes on with the next fragment,
                    // so one bad fragment does not stop processing.
                    log(string.Format("an error occurred while processing clipboard fragment messages: {0}", e.Message));
                }
            }
        }
    }
}
