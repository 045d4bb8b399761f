/*
 * Runs the built Updater as a separate process inside a throwaway folder that holds a served tree
 * (srv) and an installed program (app), with the python server stub started on a fixed local port.
 * Each test writes its files, calls Serve, then calls Run one or more times and checks the exit
 * code, the console text and the files. Dispose kills the server and deletes the folder. The last
 * test covers the other side of the handshake: the program's wait for the Updater's named mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MilaLin.Tests
{
    /// <summary>
    /// The built Updater (dotnet Updater.dll) in a temp folder laid out like an installed program,
    /// against the update server's stand-in (stubs/updates/server.py) on this machine.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Tests fail unless the Updater has been built to this path.
        /// </summary>
        static readonly string updater = Path.Combine(MilaLinProcess.Root, "002_Updater/bin/Debug/net10.0/Updater.dll");

        sealed class Folder : IDisposable
        {
            /// <summary>
            /// A fresh name per instance keeps concurrent tests out of each other's files.
            /// </summary>
            public readonly string Dir = "/tmp/updater-" + Guid.NewGuid().ToString("N");
            Process server;

            /// <summary>
            /// Joins a relative path to Dir, e.g. folder["app/NLog.config"].
            /// </summary>
            public string this[string file] => Path.Combine(Dir, file);

            public void Write(string file, string text)
            {
                // Creating the parent directories lets nested paths such as srv/win-x64/ru/... be
                // written directly.
                Directory.CreateDirectory(Path.GetDirectoryName(this[file]));
                File.WriteAllText(this[file], text);
            }

            /// <summary>Serves Dir/srv; returns the address for MILALIN_UPDATE_URL.</summary>
            public string Serve(int port, string extra)
            {
                // The extra name is the one the tests later expect the Updater to refuse or fail
                // to fetch.
                var info = new ProcessStartInfo("python3", $"stubs/updates/server.py {this["srv"]} {port} --extra {extra}")
                {
                    WorkingDirectory = MilaLinProcess.Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                };
                server = Process.Start(info);
                // Stderr is drained asynchronously so its log cannot fill the pipe; waiting for
                // the "serving" line keeps the URL from being handed out before the server is
                // ready.
                server.BeginErrorReadLine();
                Assert.StartsWith("serving", server.StandardOutput.ReadLine());
                return $"http://127.0.0.1:{port}/";
            }

            public void Dispose()
            {
                // Kill only a server still running; the recursive delete removes both srv and app.
                if (server != null && !server.HasExited)
                    server.Kill();
                Directory.Delete(Dir, true);
            }
        }

        /// <summary>Runs the Updater in folder/app; without --silent it runs in a pty (script) and gets a key.</summary>
        static int Run(Folder folder, string url, bool silent, out string output)
        {
            // Without --silent the Updater waits for a key, so script runs it in a
            // pseudo-terminal; -e passes the child's exit code back and /dev/null discards the
            // transcript.
            var info = silent
                ? new ProcessStartInfo("dotnet", $"'{updater}' --silent")
                : new ProcessStartInfo("script", $"-qec \"dotnet '{updater}'\" /dev/null");
            info.WorkingDirectory = folder["app"];
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
            info.EnvironmentVariables["MILALIN_UPDATE_URL"] = url;
            using (var process = Process.Start(info))
            {
                // Both streams are read before waiting, so neither full pipe can block the
                // Updater.
                Task<string> error = process.StandardError.ReadToEndAsync();
                Task<string> text = process.StandardOutput.ReadToEndAsync();
                if (!silent)
                {
                    // The single key answers the closing prompt of a non-silent run.
                    process.StandardInput.Write("x");
                    process.StandardInput.Flush();
                }
                // A run that hangs fails the test after 60 seconds instead of blocking forever.
                Assert.True(process.WaitForExit(60000), "Updater не завершился");
                output = text.Result + error.Result;
                if (!silent)
                    Assert.Contains("Нажмите любую клавишу для закрытия программы...", output);
                return process.ExitCode;
            }
        }

        [Fact]
        public void UpdatesFilesThatDifferOrAreMissingAndLeavesEqualOnes()
        {
            using (var folder = new Folder())
            {
                folder.Write("srv/win-x64/MilaLin.exe", "новая");
                folder.Write("srv/win-x64/NLog.config", "та же");
                folder.Write("srv/win-x64/ru/MilaLin.resources.dll", "ресурсы");
                folder.Write("app/MilaLin.exe", "старая");
                folder.Write("app/NLog.config", "та же");
                // An old timestamp that survives shows the equal file was not rewritten.
                var old = new DateTime(2020, 1, 1);
                File.SetLastWriteTimeUtc(folder["app/NLog.config"], old);
                // A path leading out of app must be refused and not written to the folder root.
                string url = folder.Serve(4301, "../outside.txt");

                Assert.Equal(0, Run(folder, url, true, out string output));
                Assert.Contains("Обновление завершено.", output);
                Assert.Contains("Недопустимый путь файла ../outside.txt", output);
                Assert.Equal("новая", File.ReadAllText(folder["app/MilaLin.exe"]));
                Assert.Equal("ресурсы", File.ReadAllText(folder["app/ru/MilaLin.resources.dll"]));
                Assert.Equal(old, File.GetLastWriteTimeUtc(folder["app/NLog.config"]));
                Assert.False(File.Exists(folder["outside.txt"]));

                // A second run against the same server finds nothing left to update.
                Assert.Equal(0, Run(folder, url, false, out output));
                Assert.Contains("Обновлений нет.", output);
            }
        }

        [Fact]
        public void MissingServerFileStopsTheUpdateAndUnreachableServerFails()
        {
            using (var folder = new Folder())
            {
                folder.Write("srv/win-x64/MilaLin.exe", "новая");
                folder.Write("app/MilaLin.exe", "старая");
                // lost.dll cannot be fetched, so the exit code is 1 and MilaLin.exe keeps its old
                // content.
                string url = folder.Serve(4302, "lost.dll");

                Assert.Equal(1, Run(folder, url, true, out string output));
                Assert.Contains("Не все файлы скачаны. Обновление прервано.", output);
                Assert.Equal("старая", File.ReadAllText(folder["app/MilaLin.exe"]));

                // Nothing listens on 4399; the exit code -2 is seen as its low byte, -2 & 0xFF =
                // 254.
                Assert.Equal(-2 & 0xFF, Run(folder, "http://127.0.0.1:4399/", false, out output));
            }
            using (var folder = new Folder())
            {
                // A folder stands where a file goes: the file is not moved, and the update is not done
                folder.Write("srv/win-x64/Plugins.dll", "плагин");
                // A directory named Plugins.dll occupies the target path.
                folder.Write("app/Plugins.dll/readme.txt", "лежит");
                Assert.Equal(1, Run(folder, folder.Serve(4303, "../x"), true, out string output));
                Assert.Contains("Не все файлы перенесены. Обновление не завершено.", output);
            }
        }

        /// <summary>The Updater's signal is its named mutex; under Mono it does not reach across processes.</summary>
        [Fact]
        public void ProgramSeesTheUpdaterSignal()
        {
            // A background thread cannot keep the test process alive if the signal never arrives.
            var waiting = new Thread(Program.WaitUpdaterSignal) { IsBackground = true };
            waiting.Start();
            // Still running after one second shows the wait blocks while no mutex exists.
            Assert.False(waiting.Join(1000));
            // Creating the mutex, initially owned, must release the waiting thread within five
            // seconds.
            using (new Mutex(true, "Global\\CyteraPrinterMutex"))
                Assert.True(waiting.Join(5000));
        }
    }
}
