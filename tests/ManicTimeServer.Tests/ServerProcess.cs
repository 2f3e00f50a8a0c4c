/*
 * Runs the built server as a separate dotnet process for start-up tests. The constructor writes
 * the settings JSON to Data/ManicTimeServerSettings.json under the test output directory, which
 * every instance shares, and starts the process with any extra arguments. Standard output and
 * error are gathered into one buffer, under a lock. WaitForOutput polls that buffer, Terminate
 * sends SIGTERM and returns the exit code, and Dispose kills the process tree if it is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ManicTimeServer.Tests
{
    /// <summary>
    /// The server started as a user starts it: the built program in its own process, with the
    /// settings file beside it that Program reads.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Written by the output and error handlers on their own threads and read by callers, so
        /// every access takes a lock on it.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public ServerProcess(string settingsJson, params string[] args)
        {
            var appDir = AppContext.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(appDir, "Data"));
            // Overwrites any settings file left by an earlier instance in the same directory.
            File.WriteAllText(Path.Combine(appDir, "Data", "ManicTimeServerSettings.json"), settingsJson);
            // Redirection is needed for the handlers below to receive the output.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = appDir };
            startInfo.ArgumentList.Add(Path.Combine(appDir, "ManicTimeServer.dll"));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            // Asynchronous reading starts only after both handlers are attached, so no early line
            // is missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            // Returns a copy taken under the lock, so callers never read a half-written line.
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        /// for the server to use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms until the text appears, the timeout passes or the process exits. It
        /// checks once more at the end, so text written just before exit still counts.
        /// </summary>
        public bool WaitForOutput(string text, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                if (Output.Contains(text))
                    return true;
                Thread.Sleep(100);
            }
            // Once the process has exited, its last lines may still be on their way to the handlers.
            if (_process.HasExited)
                _process.WaitForExit();
            return Output.Contains(text);
        }

        public int Terminate(TimeSpan timeout)
        {
            // Sends SIGTERM through the system kill command, so the server can shut down on its
            // own.
            Process.Start("kill", $"-TERM {_process.Id}").WaitForExit();
            // The collected output goes into the exception to show why the server hung.
            if (!_process.WaitForExit((int)timeout.TotalMilliseconds))
                throw new TimeoutException("The server did not stop: " + Output);
            // The parameterless wait returns only after the redirected streams are drained, so
            // Output includes the final lines before the exit code is read.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills the whole process tree, so a server left running by a failed test does not
            // outlive it.
            if (!_process.HasExited)
                _process.Kill(true);
            _process.Dispose();
        }
    }
}
