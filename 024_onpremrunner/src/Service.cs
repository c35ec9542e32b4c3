/*
 * Runs one child process, made of an executable plus an optional DLL or script passed as its first
 * argument, and tracks it. ValidatePath must be called before StartProcess: it records whether the
 * target file exists, and StartProcess does nothing until that check has succeeded. StartProcess
 * launches the process hidden, with the working directory set to the target's folder, and can copy
 * its standard output lines into a writer that several instances share. KillProcess and
 * CheckProcess then act on the stored process. A service that is not mandatory always passes both
 * validation and the health check.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace onprem_runner
{
    class Service
    {
        /// <summary>
        /// Set only by ValidatePath, so an instance that was never validated stays false and is
        /// never started.
        /// </summary>
        private bool _isAvailable = false;
        private Process _process;

        public Service(string executable, string dllOrScript, string args, bool isMandatory)
        {
            Executable   = executable;
            DllOrScript  = dllOrScript;
            Args         = args;
            IsMandatory  = isMandatory;
        }
        public string Executable { get; set; }
        public string DllOrScript { get; set; }
        public string Args { get; private set; }
        public bool IsMandatory { get; private set; }

        public bool ValidatePath()
        {
            // With no DLL or script, the executable itself must exist, as for a standalone
            // program.
            if (String.IsNullOrWhiteSpace(DllOrScript))
                _isAvailable = File.Exists(Executable);
            else
                _isAvailable = File.Exists(DllOrScript);

            // A missing optional service still passes; only a missing mandatory one returns false.
            return !IsMandatory || _isAvailable;
        }

        public void StartProcess( StreamWriter log )
        {
            if (!_isAvailable)
                return;

            _process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();

            info.CreateNoWindow  = true;
            info.WindowStyle     = ProcessWindowStyle.Hidden;

            info.FileName = Executable;
            // The quotes keep the DLL or script path intact when it contains spaces; Args follow
            // after a space.
            info.Arguments = '"' + DllOrScript + '"' + " " + Args;
            info.WorkingDirectory = GetWorkingDir();
            if (log != null)
            {
                // Output redirection requires UseShellExecute to be false.
                info.UseShellExecute        = false;
                info.RedirectStandardOutput = true;

                _process.OutputDataReceived += (sender, a) =>
                {
                    // Output events arrive on other threads and the writer is shared by all
                    // services, so writes are serialized on it; lines that arrive after the writer
                    // is disposed are silently dropped.
                    lock (log)
                    {
                        try
                        {
                            log.WriteLine(a.Data);
                            log.Flush();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                };
            }
            _process.StartInfo = info;
            _process.Start();
            if( log != null)
            {
                // Reading can only begin after Start, and no OutputDataReceived events fire until
                // it does.
                _process.BeginOutputReadLine();
            }
            Console.WriteLine(info.Arguments);
        }

        private string GetWorkingDir()
        {
            if (string.IsNullOrWhiteSpace(DllOrScript))
                return Path.GetDirectoryName(Executable);
            else
                return Path.GetDirectoryName(DllOrScript);
        }

        public bool KillProcess()
        {
            // A process that was never started or has already exited counts as stopped.
            if (_process == null || _process.HasExited)
                return true;

            try
            {
                _process.Kill();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to stop process " + _process.ProcessName);
                Console.WriteLine(e);
                return false;
            }
        }

        public bool CheckProcess()
        {
            // Optional services always report healthy, so their exit never triggers a shutdown of
            // the others.
            if (!IsMandatory)
                return true;

            //Process is not started or already stopped
            if (_process == null || _process.HasExited)
            {
                Console.WriteLine("Process not running: " + Executable + " + " + DllOrScript);
                return false;
            }

            try
            {
                //Will throw if process was already stopped
                String s = _process.ProcessName;
            }
            catch( Exception )
            {
                return false;
            }
            return true;
        }
    }

}
