/*
 * Runs an external program without a window and captures its standard output and error, either
 * line by line into caller lists (Run) or through the OutputReceived and ErrorReceived events
 * (RunAsync). Each stream gets a TaskCompletionSource that completes with true at end of stream,
 * or with false at once when that stream is not captured. Start uses these tasks to decide which
 * streams to begin reading, and the wait methods await them so every line has arrived before they
 * return. Handlers must be set before Start because redirection is part of StartInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DfuLib
{
    internal sealed class UtilProcess : IDisposable
    {
        private Task<bool> _taskOutput;
        private Task<bool> _taskError;
        private Task<int> _taskExit;
        private readonly Process _process = new Process();

        public UtilProcess(string file, string options, string dir)
        {
            _process.StartInfo.FileName = file;
            _process.StartInfo.Arguments = options;
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.WorkingDirectory = dir;
            _process.StartInfo.CreateNoWindow = true;
        }

        /// <summary>
        /// A null list leaves that stream unredirected. Returns false if Process.Start started no
        /// new process, and otherwise true once the process has exited and its captured streams
        /// have ended.
        /// </summary>
        public bool Run(List<string> output = null, List<string> error = null)
        {
            SetSyncOutputHandler(output);
            SetSyncErrorHandler(error);

            if (!Start()) return false;
            WaitForExit();
            return true;
        }

        /// <summary>
        /// Valid only after the process has exited.
        /// </summary>
        public int ExitCode => _process.ExitCode;

        /// <summary>
        /// Always redirects both streams and enables the Exited event; it completes after exit and
        /// after both streams end.
        /// </summary>
        public async Task<bool> RunAsync()
        {
            SetAsyncOutputHandler();
            SetAsyncErrorHandler();
            SetFinishHandler();

            if (!Start()) return false;
            await WaitForExitAsync();
            return true;
        }

        private bool Start()
        {
            var available = _process.Start();

            // Output is usually not redirected, at least one of _taskOutput or _taskError should be provided
            // If waiting for one AND it HAS been set, then start reading
            if (!_taskOutput.IsCompleted || _taskOutput.Result)
                _process.BeginOutputReadLine();
            // A task already completed with false means the stream is not redirected, and
            // BeginErrorReadLine would then throw.
            if (!_taskError.IsCompleted || _taskError.Result)
                _process.BeginErrorReadLine();

            return available;
        }

        private void WaitForExit()
        {
            _process.WaitForExit();
            // Also waits until each captured stream has delivered its null end-of-stream line, so
            // the lists are complete on return.
            Task.WhenAll(new List<Task>(2) { _taskOutput, _taskError }).Wait();
        }

        private async Task WaitForExitAsync() => await Task.WhenAll(new List<Task>(3) { _taskExit, _taskOutput, _taskError });

        private void SetSyncOutputHandler(List<string> redirection)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (redirection != null)
            {
                _process.StartInfo.RedirectStandardOutput = true;
                _process.OutputDataReceived += (sender, e) =>
                {
                    // A null Data marks end of stream and completes the task that the wait methods
                    // await.
                    if (e.Data == null)
                    {
                        tcs.TrySetResult(true);
                        return;
                    }
                    redirection.Add(e.Data);
                };
            }
            else tcs.TrySetResult(false);

            _taskOutput = tcs.Task;
        }

        private void SetAsyncOutputHandler()
        {
            var tcs = new TaskCompletionSource<bool>();
            _process.StartInfo.RedirectStandardOutput = true;
            _process.OutputDataReceived += (sender, e) => 
            {
                if (e.Data == null)
                {
                    tcs.TrySetResult(true);
                    return;
                }
                OutputReceived?.Invoke(this, e);
            };

            _taskOutput = tcs.Task;
        }

        private void SetSyncErrorHandler(List<string> redirection)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (redirection != null)
            {
                _process.StartInfo.RedirectStandardError = true;
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        tcs.TrySetResult(true);
                        return;
                    }
                    redirection.Add(e.Data);
                };
            }
            else tcs.TrySetResult(false);

            _taskError = tcs.Task;
        }

        private void SetAsyncErrorHandler()
        {
            var tcs = new TaskCompletionSource<bool>();
            _process.StartInfo.RedirectStandardError = true;
            _process.ErrorDataReceived += (sender, e) => 
            {
                if (e.Data == null)
                {
                    tcs.TrySetResult(true);
                    return;
                }
                ErrorReceived?.Invoke(this, e);
            };

            _taskError = tcs.Task;
        }

        private void SetFinishHandler()
        {
            var tcs = new TaskCompletionSource<int>();
            _process.EnableRaisingEvents = true;
            // Completes with the exit code; Exited fires only because EnableRaisingEvents is set.
            _process.Exited += (sender, e) => tcs.TrySetResult(_process.ExitCode);

            _taskExit = tcs.Task;
        }

        #region IDisposable

        public event EventHandler<DataReceivedEventArgs> OutputReceived;
        public event EventHandler<DataReceivedEventArgs> ErrorReceived;

        /// <summary>
        /// Tasks are disposed only when completed, since Task.Dispose throws for tasks that are
        /// still running.
        /// </summary>
        public void Dispose()
        {
            _process?.Dispose();
            if (_taskExit?.IsCompleted == true) _taskExit.Dispose();
            if (_taskError?.IsCompleted == true) _taskError.Dispose();
            if (_taskOutput?.IsCompleted == true) _taskOutput.Dispose();
        }

        #endregion
    }
}
