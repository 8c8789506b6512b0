// Stand-in for the phone's screen (part of the Xamarin.Forms stand-in): the console.
// Every prompt goes through here. One thread reads the lines, and only while a prompt waits;
// each line answers the newest waiting prompt, so a dialog shown over a page (or over the
// camera) takes the next line and the page asks again once the dialog is answered.
// A prompt can be withdrawn (its page left the top of the screen); a line already typed for it
// then answers the next prompt.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class ConsoleScreen
    {
        static readonly List<TaskCompletionSource<string>> Waiting = new List<TaskCompletionSource<string>>();
        static readonly Queue<string> TypedAhead = new Queue<string>();
        static readonly SemaphoreSlim PromptAdded = new SemaphoreSlim(0);
        static TaskCompletionSource<bool> _ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        static Thread _reader;

        /// <summary>Completes when the console input has ended (a later Console.SetIn starts a new input).</summary>
        public static Task InputEnded
        {
            get
            {
                lock (Waiting)
                    return _ended.Task;
            }
        }

        /// <summary>Prints the text, then gives the next line typed; null when the input has ended.</summary>
        public static Task<string> AskAsync(string text) => AskAsync(text, CancellationToken.None);

        /// <summary>As AskAsync(text); cancelling the token withdraws the prompt (the task is canceled).</summary>
        public static Task<string> AskAsync(string text, CancellationToken cancel)
        {
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Waiting)
            {
                Console.WriteLine(text);
                if (TypedAhead.Count > 0)
                {
                    answer.SetResult(TypedAhead.Dequeue());
                    return answer.Task;
                }
                Waiting.Add(answer);
                if (_reader == null)
                {
                    _reader = new Thread(ReadLines) { IsBackground = true, Name = "console screen" };
                    _reader.Start();
                }
            }
            if (cancel.CanBeCanceled)
            {
                cancel.Register(() =>
                {
                    lock (Waiting)
                    {
                        if (Waiting.Remove(answer))
                            answer.TrySetCanceled(cancel);
                    }
                });
            }
            PromptAdded.Release();
            return answer.Task;
        }

        static void ReadLines()
        {
            while (true)
            {
                PromptAdded.Wait();
                lock (Waiting)
                {
                    if (Waiting.Count == 0)
                        continue;
                }
                var line = Console.In.ReadLine();
                lock (Waiting)
                {
                    if (line == null)
                    {
                        foreach (var waiting in Waiting)
                            waiting.TrySetResult(null);
                        Waiting.Clear();
                        _ended.TrySetResult(true);
                        continue;
                    }
                    if (_ended.Task.IsCompleted)
                        _ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (Waiting.Count == 0)
                    {
                        TypedAhead.Enqueue(line);
                        continue;
                    }
                    var newest = Waiting[Waiting.Count - 1];
                    Waiting.RemoveAt(Waiting.Count - 1);
                    newest.TrySetResult(line);
                }
            }
        }
    }
}
