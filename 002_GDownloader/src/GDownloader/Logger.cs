/*
 * Writes each log message twice: a timestamped line appended to system.log and the bare message to
 * the console. The static constructor opens system.log once. File writes share one lock with
 * Shutdown, which disposes the writer. The writer is never reopened, so Log must not run after
 * Shutdown.
 */
namespace GDownloader
{
    public static class Logger
    {
        private static readonly object _lock = new();

        private static StreamWriter? _systemWriter;

        static Logger()
        {
            _systemWriter = CreateWriter("system.log");
        }

        // =========================
        // Factory
        // =========================
        private static StreamWriter CreateWriter(string file)
        {
            // AutoFlush pushes every line out right away, so entries written before a crash are
            // kept without an explicit flush.
            return new StreamWriter(file, append: true, System.Text.Encoding.UTF8)
            {
                AutoFlush = true
            };
        }

        // =========================
        // System log
        // =========================
        public static void Log(string message)
        {
            Write(_systemWriter!, message);
        }

        // =========================
        // Core write
        // =========================
        private static void Write(StreamWriter writer, string message)
        {
            // Milliseconds separate entries logged within the same second.
            string stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}";

            lock (_lock)
            {
                writer.WriteLine(stamped);
            }

            // Console always only shows raw message
            Console.WriteLine(message);
        }

        // =========================
        // Shutdown
        // =========================
        public static void Shutdown()
        {
            lock (_lock)
            {
                _systemWriter?.Dispose();
            }
        }
    }
}
