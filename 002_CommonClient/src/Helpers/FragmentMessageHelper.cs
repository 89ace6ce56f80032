/*
 * A single background thread, started by the constructor, takes fragments from the blocking queue
 * and files them in a dictionary keyed by the fragment's Sha256. The first fragment of a hash
 * creates the partial message, and later ones are merged into it. A complete message leaves the
 * dictionary before it is verified, so one that fails its hash check is dropped for good. The loop
 * and Take both watch the cancellation source passed in by the caller, and Stop cancels it and
 * waits briefly for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Common.Client.Messages;

namespace Common.Client.Helpers
{
    /// <summary>
    /// Puts split messages back together. Fragments queued in FragmentMessages are gathered by the
    /// SHA-256 of their whole message; once all of a message's fragments are in and its hash
    /// checks, its raw bytes go to the callback.
    /// </summary>
    internal class FragmentMessageHelper
    {
        /// <summary>
        /// Producers add fragments here; the queue is unbounded, and Take blocks until a fragment
        /// arrives or the token is cancelled.
        /// </summary>
        internal BlockingCollection<FragmentMessage> FragmentMessages = new BlockingCollection<FragmentMessage>(new ConcurrentQueue<FragmentMessage>());

        /// <summary>
        /// Messages still missing fragments, keyed by whole-message SHA-256; in this class only the
        /// processing thread touches it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PartialMessage> partialMessages = new ConcurrentDictionary<string, PartialMessage>();
        private readonly Action<string> log;
        private readonly Action<byte[]> onMessageRestored;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly Thread processFragmentsThread;

        /// <summary>
        /// The token source object is shared with the caller, so cancelling it from either side
        /// stops the thread.
        /// </summary>
        internal FragmentMessageHelper(Action<string> log, Action<byte[]> onMessageRestored, ref CancellationTokenSource cancellationTokenSource)
        {
            this.log = log;
            this.onMessageRestored = onMessageRestored;
            this.cancellationTokenSource = cancellationTokenSource;
            // A background thread does not keep the process alive on exit.
            processFragmentsThread = new Thread(ProcessFragments)
            {
                IsBackground = true,
                Name = "Process fragment messages thread"
            };
            processFragmentsThread.Start();
        }

        private void ProcessFragments()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    var fragment = FragmentMessages.Take(cancellationTokenSource.Token);
                    if (!partialMessages.TryGetValue(fragment.Sha256, out var partialMessage))
                    {
                        partialMessage = partialMessages[fragment.Sha256] = new PartialMessage(fragment);
                    }
                    else
                    {
                        partialMessage.Restore(fragment);
                    }

                    if (!partialMessage.IsRestored)
                    {
                        continue;
                    }

                    // Removed before verifying, so a later fragment with the same hash starts a
                    // fresh partial message instead of joining a finished one.
                    partialMessages.TryRemove(fragment.Sha256, out _);
                    if (partialMessage.Verify())
                    {
                        onMessageRestored?.Invoke(partialMessage.Data);
                    }
                    else
                    {
                        log?.Invoke($"Dropping rebuilt message {fragment.Sha256}: its hash does not match");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Take throws this when the token is cancelled while it waits; it ends the
                    // loop.
                    break;
                }
                catch (Exception e)
                {
                    // Any other error is logged and the loop goes on with the next fragment.
                    log?.Invoke($"An error occurred while rebuilding a fragmented message: {e.Message}");
                }
            }
        }

        internal void Stop()
        {
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }

            // Waits at most one second, so the thread may still be running when Stop returns.
            processFragmentsThread.Join(1000);
        }
    }
}
