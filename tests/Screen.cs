using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// The console of the example as a test sees it: everything printed is kept, and each line read
    /// answers the next step of the script once the step's expected text has been printed.
    /// </summary>
    public class Screen : TextReader
    {
        /// <summary>
        /// Only ever written through _synchronizedOut, whose lock guards every read of it.
        /// </summary>
        readonly StringWriter _out = new StringWriter();
        readonly TextWriter _synchronizedOut;
        readonly BlockingCollection<(string Expect, Func<string> Answer)> _script = new();
        int _read, _pending;

        public List<string> Failures { get; } = new List<string>();

        public Screen()
        {
            // Console is process-wide, so only one Screen can be live at a time.
            Console.SetOut(_synchronizedOut = TextWriter.Synchronized(_out));
            Console.SetIn(this);
        }

        public string Printed
        {
            get
            {
                lock (_synchronizedOut) // the lock that the synchronized writer takes
                    return _out.ToString();
            }
        }

        public void Play(params (string Expect, string Answer)[] steps)
        {
            foreach (var (expect, answer) in steps)
                Play(expect, () => answer);
        }

        public void Play(string expect, Func<string> answer)
        {
            // Counted before it is queued, so WaitFor cannot see zero while a step is still
            // waiting to be taken.
            Interlocked.Increment(ref _pending);
            _script.Add((expect, answer));
        }

        public override string ReadLine()
        {
            var (expect, answer) = _script.Take();
            try
            {
                // The answer is built only once its text appears. On a timeout an empty line is
                // returned, so the example keeps running and the miss is recorded.
                return Seen(expect, TimeSpan.FromSeconds(30)) ? answer() : "";
            }
            finally
            {
                // In finally, so a throwing answer still lets WaitFor stop waiting.
                Interlocked.Decrement(ref _pending);
            }
        }

        /// <summary>Once the script is played, waits until the text is printed after the last step.</summary>
        public async Task WaitFor(string text)
        {
            while (Volatile.Read(ref _pending) > 0)
                await Task.Delay(20);
            if (!Seen(text, TimeSpan.FromSeconds(30)))
                throw new TimeoutException(string.Join("; ", Failures) + "\n" + Printed[Math.Max(0, Printed.Length - 3000)..]);
            if (Failures.Count > 0)
                throw new InvalidOperationException(string.Join("; ", Failures));
        }

        bool Seen(string expect, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                var printed = Printed;
                // Searching from _read means each expected text must appear after the previous
                // match. Earlier output never counts twice.
                var at = printed.IndexOf(expect, _read, StringComparison.Ordinal);
                if (at >= 0)
                {
                    _read = at + expect.Length;
                    return true;
                }
                if (DateTime.UtcNow > until)
                {
                    Failures.Add($"'{expect}' was not printed");
                    return false;
                }
                Thread.Sleep(20);
            }
        }
    }
}
