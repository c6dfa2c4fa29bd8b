/*
 * Exercises runtime parts of the SDK: InvocationService retrying commands that were not yet
 * executable, and running single-threaded commands one at a time after a stop and restart. It also
 * checks that the logger's roll step moves a full log into numbered backups, and that CryptoAesRsa
 * round-trips data under parallel use. TestCommand serves as both the command and its execution
 * info, counting its runs and recording how many commands were executing at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Lib;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Xunit;

namespace Security.Tests.Core
{
    public class RuntimeTests
    {
        [Fact]
        public void InvocationServiceRunsEachParkedCommandOnce()
        {
            using var service = new InvocationService();
            service.Start();
            var waiting = new TestCommand { CanExecute = false };
            var due = new TestCommand { CanExecute = false };
            // The same object is passed as both the command and its execution info; with
            // CanExecute false, the service parks it instead of running it.
            service.Execute(waiting, waiting);
            service.Execute(due, due);
            due.CanExecute = true;

            // Both commands are retried from the wait queue 15 s after they were parked.
            Assert.True(due.Executed.Wait(TimeSpan.FromSeconds(25)));
            waiting.CanExecute = true;
            Assert.True(waiting.Executed.Wait(TimeSpan.FromSeconds(5)));
            // The pause gives any duplicate retry time to run, so the counts of 1 show that each
            // command ran exactly once.
            Thread.Sleep(1500);
            Assert.Equal(1, due.Count);
            Assert.Equal(1, waiting.Count);
        }

        [Fact]
        public void InvocationServiceRestartedRunsQueuedCommandsOneAtATime()
        {
            using var service = new InvocationService();
            service.Start();
            // Stopping and starting again before queuing checks that a restarted service still
            // drains its queue.
            Thread.Sleep(100);
            service.Stop();
            service.Start();
            // A 200 ms duration makes the runs overlap if the service ever started single-threaded
            // commands in parallel.
            var commands = Enumerable.Range(0, 3).Select(_ => new TestCommand { CanExecute = true, Duration = 200 }).ToArray();
            foreach (var command in commands)
            {
                service.Execute(command, command);
            }

            Assert.All(commands, c => Assert.True(c.Executed.Wait(TimeSpan.FromSeconds(5))));
            // MostRunning is static, so it also includes commands from the other test if both ran
            // in this process.
            Assert.Equal(1, TestCommand.MostRunning);
        }

        [Fact]
        public void LogFileKeepsRollingPastTenBackups()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var live = Path.Combine(Directory.CreateDirectory(folder).FullName, "x.log");
            try
            {
                // Each pass writes the pass number as the first byte, grows the live file to
                // 50,000,001 bytes and rolls it; the assertion after Roll shows that this size
                // makes the file move away.
                for (var roll = 0; roll < 22; roll++)
                {
                    using (var stream = new FileStream(live, FileMode.Create))
                    {
                        stream.WriteByte((byte)roll);
                        stream.SetLength(50000001);
                    }
                    RollingLogger.Roll(live);
                    Assert.False(File.Exists(live));
                }

                // After 22 rolls, 20 backups remain: x.0.log holds the newest (pass 21) and
                // x.19.log holds pass 2, so passes 0 and 1 were dropped.
                Assert.Equal(20, Directory.GetFiles(folder).Length);
                Assert.Equal(21, File.ReadAllBytes(Path.Combine(folder, "x.0.log"))[0]);
                Assert.Equal(2, File.ReadAllBytes(Path.Combine(folder, "x.19.log"))[0]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ConcurrentEncryptDecryptRoundTrips()
        {
            using var key = RSA.Create(2048);
            // One RSA key is shared by up to four threads, and the payloads grow from 1,000 to
            // 1,099 bytes.
            Parallel.For(0, 100, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
            {
                var data = RandomNumberGenerator.GetBytes(1000 + i);
                Assert.Equal(data, CryptoAesRsa.Decrypt(key, CryptoAesRsa.Encrypt(key, data)));
            });
        }

        private sealed class TestCommand : ICommand, IExecutionInfo
        {
            private static int running;

            public static int MostRunning;

            public volatile bool CanExecute;

            public int Duration;

            public int Count;

            public readonly ManualResetEventSlim Executed = new ManualResetEventSlim();

            public Guid InvocationId { get; set; } = Guid.NewGuid();

            bool IExecutionInfo.CanExecute => CanExecute;

            public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

            public void Execute()
            {
                // Tracks how many commands are inside Execute at the same time, so the peak can be
                // compared with 1.
                var now = Interlocked.Increment(ref running);
                if (now > MostRunning) MostRunning = now;
                Thread.Sleep(Duration);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref Count);
                Executed.Set();
            }
        }

        private sealed class RollingLogger : LoggerBase
        {
            /// <summary>
            /// Exists only to reach the protected static RollLogFile; the constructor arguments do
            /// not matter to Roll.
            /// </summary>
            public RollingLogger(string folder) : base(default, default, folder, null, "")
            {
            }

            public override string LogFileName => "x.log";

            public static void Roll(string logFilePath) => RollLogFile(logFilePath);
        }
    }
}
