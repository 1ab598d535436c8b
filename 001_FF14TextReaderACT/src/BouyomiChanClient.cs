using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace FF14TextReaderACT
{
    public static class BouyomiChanClient
    {
        private const short COMMAND_TALK = 0x0001;
        private const short COMMAND_CLEAR_TASKS = 0x0040;
        private const short COMMAND_SKIP = 0x0030;
        private const short COMMAND_GET_TASK_COUNT = 0x0130;

        private const int CONNECT_TIMEOUT_MS = 5000;
        private const int COMMUNICATION_TIMEOUT_MS = 60000;

        /// <summary>
        /// Set when a send fails; cleared by the next successful send and by the next non-test
        /// TalkAsync call.
        /// </summary>
        private static bool isCommunicationError = false;
        private static ConcurrentQueue<TalkTask> messageQueue = new ConcurrentQueue<TalkTask>();
        /// <summary>
        /// Read and written only under a lock on the type object, so StartProcessing runs at most
        /// one worker task at a time.
        /// </summary>
        private static bool isProcessing = false;
        
        private const int MAX_QUEUE_COUNT = 5;
        /// <summary>
        /// Recent non-test texts, capped at ConsecutiveSuppressionCount entries. Every access is
        /// under HistoryLock because TalkAsync can run on several threads at once.
        /// </summary>
        private static readonly Queue<string> MessageHistory = new Queue<string>();
        private static readonly object HistoryLock = new object();

        private struct TalkTask
        {
            public string Text;
            public bool Interrupt;
            public bool IsTest;
        }

        /// <summary>
        /// Does nothing when BouyomiChanPath is empty or names no file, or when a process named
        /// BouyomiChan is already running. A failed start is shown in a message box rather than
        /// thrown.
        /// </summary>
        public static void TryLaunch()
        {
            var settings = SettingsManager.Settings.Tts;
            if (string.IsNullOrEmpty(settings.BouyomiChanPath) || !File.Exists(settings.BouyomiChanPath))
                return;

            string exeName = "BouyomiChan";
            if (Process.GetProcessesByName(exeName).Length > 0)
                return;

            try
            {
                Process.Start(settings.BouyomiChanPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("棒読みちゃんの起動に失敗しました:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Test messages bypass the history. With ConsecutiveSuppressionCount 3, sending a, b, c, d
        /// leaves b, c, d stored, so a is spoken again while a repeat of c is dropped. An interrupt
        /// with a repeated text still goes through.
        /// </summary>
        public static async Task TalkAsync(string text, bool interrupt = false, bool isTest = false)
        {
            // Suppression check
            if (!isTest && !interrupt && SettingsManager.Settings.Tts.ConsecutiveSuppressionCount > 0)
            {
                lock (HistoryLock)
                {
                    if (MessageHistory.Contains(text))
                        return;
                }
            }

            if (!isTest)
            {
                int maxHistory = SettingsManager.Settings.Tts.ConsecutiveSuppressionCount;
                if (maxHistory > 0)
                {
                    lock (HistoryLock)
                    {
                        // The check is repeated here because another caller may have added the
                        // same text after the first lock was released. Duplicates are never stored
                        // twice, and a non-interrupt duplicate is dropped.
                        if (!MessageHistory.Contains(text))
                        {
                            MessageHistory.Enqueue(text);
                            while (MessageHistory.Count > maxHistory)
                            {
                                MessageHistory.Dequeue();
                            }
                        }
                        else if (!interrupt) return;
                    }
                }
                else
                {
                    // A count of 0 turns suppression off; clearing here keeps stale entries from
                    // suppressing texts once the count is raised again.
                    lock (HistoryLock)
                    {
                        if (MessageHistory.Count > 0)
                        {
                            MessageHistory.Clear();
                        }
                    }
                }
            }

            if (!isTest && isCommunicationError)
            {
                isCommunicationError = false;
            }

            if (interrupt)
            {
                // Stopping before enqueueing discards what is still waiting locally and on the
                // server, so the interrupting text is spoken next; the worker calls StopAllAsync
                // again when it reaches this task.
                await StopAllAsync();
            }

            messageQueue.Enqueue(new TalkTask { Text = text, Interrupt = interrupt, IsTest = isTest });
            StartProcessing();
        }

        private static void StartProcessing()
        {
            lock (typeof(BouyomiChanClient))
            {
                if (isProcessing) return;
                isProcessing = true;
            }

            Task.Run(async () =>
            {
                try
                {
                    while (messageQueue.TryDequeue(out var task))
                    {
                        await ProcessTalkTask(task);
                    }
                }
                finally
                {
                    lock (typeof(BouyomiChanClient))
                    {
                        isProcessing = false;
                    }
                    
                    // An item enqueued after TryDequeue returned false but before isProcessing was
                    // reset would otherwise wait for the next TalkAsync call; restarting here
                    // picks it up.
                    if (!messageQueue.IsEmpty)
                    {
                        StartProcessing();
                    }
                }
            });
        }

        /// <summary>
        /// The count query or the stop commands use their own connection, and the talk uses
        /// another. Any exception, including the 5000 ms connect timeout, only sets
        /// isCommunicationError; a message box appears just for test messages.
        /// </summary>
        private static async Task ProcessTalkTask(TalkTask task)
        {
            int port = SettingsManager.Settings.Tts.LocalTcpPort;
            try
            {
                if (task.Interrupt)
                {
                    await StopAllAsync();
                }
                else
                {
                    // Queue length guard (skip if full, except for Interrupt)
                    int taskCount = await GetTaskCountAsync();
                    if (taskCount >= MAX_QUEUE_COUNT)
                    {
                        return;
                    }
                }

                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync("127.0.0.1", port);
                    var completedTask = await Task.WhenAny(connectTask, Task.Delay(CONNECT_TIMEOUT_MS));
                    if (completedTask != connectTask)
                    {
                        throw new TimeoutException($"棒読みちゃんへの接続がタイムアウトしました({BouyomiChanClient.CONNECT_TIMEOUT_MS / 1000}s)");
                    }

                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    {
                        // The frame is written little-endian by BinaryWriter. It holds the command
                        // short, four shorts for speed, tone, volume and voice, and one encoding
                        // byte. Then come the byte length as a 4-byte int and the UTF-8 bytes, so
                        // three Japanese characters send a length of 9. Disposing the writer
                        // flushes it.
                        byte[] messageBytes = Encoding.UTF8.GetBytes(task.Text);
                        
                        writer.Write((short)BouyomiChanClient.COMMAND_TALK);
                        writer.Write((short)-1); // Speed
                        writer.Write((short)-1); // Tone
                        writer.Write((short)-1); // Volume
                        writer.Write((short)0);  // Voice type
                        writer.Write((byte)0);   // Text encoding (0=UTF-8)
                        writer.Write(messageBytes.Length);
                        writer.Write(messageBytes);
                    }
                }
                BouyomiChanClient.isCommunicationError = false;
            }
            catch (Exception ex)
            {
                if (task.IsTest)
                {
                    MessageBox.Show($"棒読みちゃんへの送信に失敗しました (Port:{port}):\n{ex.Message}");
                    BouyomiChanClient.isCommunicationError = true;
                }
                else
                {
                    BouyomiChanClient.isCommunicationError = true;
                }
            }
        }

        /// <summary>
        /// Writes the 2-byte command and reads a 4-byte integer reply, with 2000 ms limits on
        /// connect, read and write. Any timeout or error returns 0, which ProcessTalkTask treats as
        /// room to send.
        /// </summary>
        private static async Task<int> GetTaskCountAsync()
        {
            int port = SettingsManager.Settings.Tts.LocalTcpPort;
            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync("127.0.0.1", port);
                    var completedTask = await Task.WhenAny(connectTask, Task.Delay(2000));
                    if (completedTask != connectTask) return 0;

                    using (var stream = client.GetStream())
                    {
                        stream.ReadTimeout = 2000;
                        stream.WriteTimeout = 2000;
                        using (var writer = new BinaryWriter(stream))
                        using (var reader = new BinaryReader(stream))
                        {
                            writer.Write((short)BouyomiChanClient.COMMAND_GET_TASK_COUNT);
                            writer.Flush();
                            return reader.ReadInt32();
                        }
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Emptying the local queue first leaves the worker nothing further to take. The server is
        /// then told to clear its pending tasks and to skip the current one, in that order; network
        /// errors are ignored.
        /// </summary>
        public static async Task StopAllAsync()
        {
            // Clear local queue
            while (messageQueue.TryDequeue(out _)) { }

            int port = SettingsManager.Settings.Tts.LocalTcpPort;
            try
            {
                await SendCommandAsync(BouyomiChanClient.COMMAND_CLEAR_TASKS, port);
                await SendCommandAsync(BouyomiChanClient.COMMAND_SKIP, port);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A connect that takes over 1000 ms returns quietly, while other connection errors
        /// propagate to the caller.
        /// </summary>
        private static async Task SendCommandAsync(short command, int port)
        {
            using (var client = new TcpClient())
            {
                var connectTask = client.ConnectAsync("127.0.0.1", port);
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(1000));
                if (completedTask != connectTask) return;

                using (var stream = client.GetStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(command);
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// The returned task is discarded, so the caller does not wait for the stop commands to be
        /// sent.
        /// </summary>
        public static void StopAll()
        {
            _ = StopAllAsync();
        }
    }
}
