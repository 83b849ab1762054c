using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;
using System.Collections.Concurrent;
using System.Net;
using System.Timers;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// A queue to store commands to be sent with communications protocols (USB, SNMP, or TCP socket), as well as timers for
    /// each one to avoid hammering the queue.
    /// </summary>
    public class SendingQueue
    {
        /// <summary>
        /// Keyed by machine ID. An entry is created on the first GetEnqueueFunction call for a
        /// machine and is never removed here.
        /// </summary>
        private readonly ConcurrentDictionary<string, SendThreadTimer> threadTimers = new ConcurrentDictionary<string, SendThreadTimer>();
        private readonly ConcurrentDictionary<string, SocketCommandQueue> queues = new ConcurrentDictionary<string, SocketCommandQueue>();
        private readonly List<ISender> senders;
        private readonly Action<string, SendResult> _setSendResult;

        /// <summary>
        /// Constructor
        /// </summary>
        public SendingQueue(
            Action<string, SocketCommand> processSocketCommandFunction,
            Func<string, IPAddress> ipAddressGetFunction,
            Func<string, string> symbolGetFunction,
            Action<string, SendResult> setSendResult,
            Func<DLLManager> dllManagerGetFunction)
        {
            this._setSendResult = setSendResult;
            // Senders are tried in list order and the first whose IsSupported returns true takes
            // the command, so a protocol claimed by two senders goes to the earlier one.
            this.senders = new List<ISender>
            {
                new DummySender(),                    // NOTE: Sender for debug
                new SNMPSender(processSocketCommandFunction, ipAddressGetFunction),           // SNMP
                new UICommandSender(processSocketCommandFunction, ipAddressGetFunction),      // JSON UI command
                new RemoteCommandSender(processSocketCommandFunction, ipAddressGetFunction),  // JSON Remote command
                new BulkDataSender(processSocketCommandFunction, ipAddressGetFunction),       // Bulk data
                new PanelApkSender(processSocketCommandFunction, ipAddressGetFunction, dllManagerGetFunction),     // Panel APK
                new EndianCheckSender(processSocketCommandFunction, ipAddressGetFunction),    // Endian check
                new USBSender(processSocketCommandFunction, symbolGetFunction),               // USB
                new USBDeviceIDSender(processSocketCommandFunction, symbolGetFunction),       // USB Device ID
            };
            // The loop runs for the life of the process on a pool thread. SendThread is async
            // void, so an exception escaping it is not observed through any task.
            _ = Task.Run(() =>
            {
                this.SendThread();
            });
        }

        /// <summary>
        /// Get a Function to enqueue commands.
        /// </summary>
        /// <param name="machineid">The target machine ID.</param>
        /// <returns>Function to enqueue commands.</returns>
        public Func<SocketCommand, bool>? GetEnqueueFunction(string machineid)
        {
            // The check and the add are separate steps, so two callers can race. TryAdd keeps only
            // one entry, and the loser's new object is discarded.
            if (!this.threadTimers.ContainsKey(machineid))
            {
                this.threadTimers.TryAdd(machineid, new SendThreadTimer());
            }
            if (!this.queues.ContainsKey(machineid))
            {
                this.queues.TryAdd(machineid, new SocketCommandQueue());
            }
            // The queue is read back instead of using the one just created, so concurrent callers
            // all get the same instance's Enqueue.
            if (!this.queues.TryGetValue(machineid, out SocketCommandQueue? queue))
            {
                return null;
            }
            return queue.Enqueue;
        }

        /// <summary>
        /// Send Thread
        /// </summary>
        private async void SendThread()
        {
            while (true)
            {
                // Wait for a while since we do not want to hammer the queue with zero delay.
                await Task.Delay(10);

                // Enumerating a ConcurrentDictionary while other threads add to it does not throw,
                // but machines added during a pass may be seen only on the next pass.
                foreach (KeyValuePair<string, SocketCommandQueue> queue in this.queues)
                {
                    // Check if the machine is in charge.
                    if (!this.threadTimers.TryGetValue(queue.Key, out SendThreadTimer? timer)
                        || !timer.IsTimeout())
                    {
                        continue;    // Next machine.
                    }

                    // The machine is in charge. Check if the queue contains any command for the machine.
                    SocketCommandQueue? commandQueue = queue.Value;
                    if (commandQueue == null || commandQueue.IsEmpty())
                    {
                        continue;    // Next machine.
                    }

                    // Take out a command for the machine.
                    SocketCommand command = commandQueue.Dequeue();
                    // An empty protocol also marks the placeholder that Dequeue returns when the
                    // queue was drained between IsEmpty and Dequeue. Such a command is dropped,
                    // not requeued.
                    if (command.protcol == string.Empty)
                    {
                        continue;    // Next machine.
                    }

                    // Look for a protocol that is supported to send commands. And start a thread for that to send the command.
                    foreach (ISender sender in this.senders)
                    {
                        // If no sender supports the command, it has already been dequeued and is
                        // lost silently, and the timer is left untouched.
                        if (!sender.IsSupported(queue.Key, command))
                        {
                            continue;
                        }

                        // Clearing the timeout before the send starts blocks this machine from
                        // further dequeues until the send finishes and the 50 ms interval then
                        // elapses. A machine therefore has at most one send in flight.
                        timer.ResetTimer();

                        // The send runs on its own task so that a slow machine does not hold up
                        // the others. Only after the result is reported does the pacing interval
                        // begin.
                        _ = Task.Run(async () =>
                        {
                            SendResult sendResult = await sender.Send(queue.Key, command);
                            this._setSendResult(queue.Key, sendResult);
                            timer.StartTimer();
                        });
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Timer to push out commands from the queue.
    /// </summary>
    public sealed class SendThreadTimer
    {
        /// <summary>
        /// Starts true so that the first command for a new machine is sent without waiting.
        /// </summary>
        private bool timeout = true;
        private System.Timers.Timer? _timer;

        /// <summary>
        /// Check the timeout.
        /// </summary>
        /// <returns>True: Timed out, False: Not timed out yet</returns>
        public bool IsTimeout()
        {
            return this.timeout;
        }

        /// <summary>
        /// Reset the timer.
        /// </summary>
        public void ResetTimer()
        {
            this.timeout = false;

            // A new timer is created on each reset. The handler ignores events from any timer
            // other than the current _timer, so a stale timer cannot reopen the machine early. Old
            // timers are not disposed here.
            System.Timers.Timer timer = new System.Timers.Timer()
            {
                Interval = 50,
                AutoReset = false,
            };
            timer.Elapsed += new ElapsedEventHandler((object? sender, ElapsedEventArgs e) =>
            {
                if (object.Equals(sender, this._timer))
                {
                    this.timeout = true;
                }
            });

            this._timer = timer;
            // The new timer stays stopped until StartTimer, so the 50 ms interval counts from the
            // end of the send, not from its start.
            this._timer.Stop();
        }

        /// <summary>
        /// Starts the timer without resetting it.
        /// </summary>
        public void StartTimer()
        {
            if (this._timer == null)
            {
                return;
            }

            this._timer.Start();
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void StopTimer()
        {
            if (this._timer == null)
            {
                return;
            }

            this._timer.Stop();
        }
    }

    /// <summary>
    /// A queue to store commands to be sent per printsv.
    /// </summary>
    public sealed class SocketCommandQueue
    {
        private ConcurrentQueue<SocketCommand> commandList = new ConcurrentQueue<SocketCommand>();

        /// <summary>
        /// Add a new command.
        /// </summary>
        public bool Enqueue(SocketCommand command)
        {
            this.commandList.Enqueue(command);
            return true;
        }

        /// <summary>
        /// Remove and retrieve a command.
        /// </summary>
        public SocketCommand Dequeue()
        {
            this.commandList.TryDequeue(out SocketCommand? command);
            // An empty queue yields a default SocketCommand, which SendThread skips when its
            // protocol is empty.
            return command ?? new SocketCommand();
        }

        /// <summary>
        /// Check the queue is empty or not.
        /// </summary>
        /// <returns>True: Empty, False: Not empty</returns>
        public bool IsEmpty()
        {
            return this.commandList.IsEmpty;
        }
    }
}
