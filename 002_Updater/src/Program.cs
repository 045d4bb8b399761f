/*
 * Brings the files in the current directory up to date from an update server. Main picks the
 * server address from an environment variable and the OS architecture, configures a shared
 * HttpClient and blocks on DoWork, whose integer becomes the exit code. DoWork fetches a JSON map
 * of relative paths to MD5 hashes and picks the files that are missing or differ. It downloads
 * them into a freshly cleared staging folder, holds a named global mutex briefly, then moves the
 * staged files over the local copies. Every path resolves against the working directory, so the
 * process must start from the install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Updater {
    class Program {
        /// <summary>
        /// Staging folder, relative to the working directory; DoWork wipes and recreates it on each
        /// run, so no earlier download remains.
        /// </summary>
        private static readonly String updatesDir = "updates";

        /// <summary>
        /// Shared by every request; Main must set BaseAddress and Timeout before the first request,
        /// because HttpClient rejects property changes after it has sent one.
        /// </summary>
        private static HttpClient client = new HttpClient();

        static int Main(String[] args) {

            bool silent = false;

            foreach (String arg in args) {
                if (arg == "--silent") {
                    silent = true;
                }
            }

            // Адрес сервера обновлений можно задать переменной окружения
            var url = Environment.GetEnvironmentVariable("MILALIN_UPDATE_URL");
            if (String.IsNullOrEmpty(url)) {
                url = "https://api.cytera.example/MilaLin/";
            }

            Architecture arch = RuntimeInformation.OSArchitecture;
            if (arch is Architecture.X64) {
                url += "win-x64/";
            } else if (arch is Architecture.X86) {
                url += "win-x86/";
            }
            else{
                // Any architecture other than X64 or X86 exits with success without contacting the
                // server.
                return 0;
            }

            client.BaseAddress = new Uri(url);
            // The one-minute limit covers each whole request, so a single large download must
            // finish within it.
            client.Timeout = new TimeSpan(0, 1, 0);

            var t = DoWork();
            t.Wait();

            // With --silent, the process does not wait for a key press.
            if (!silent) {
                Console.WriteLine("Нажмите любую клавишу для закрытия программы...");
                Console.ReadKey();
            }

            return t.Result;
        }

        /// <summary>
        /// Exit codes: -1 when the staging folder can't be recreated, -2 on any exception, 1 when a
        /// download or move fails, 0 on success or when nothing changed.
        /// </summary>
        private static async Task<int> DoWork() {
            try {
                if (Directory.Exists(updatesDir)) {
                    Directory.Delete(updatesDir, true);
                }
                Directory.CreateDirectory(updatesDir);
            }catch {
                Console.Error.WriteLine("Невозможно создать папку для обновлений. Если программа была установлена для всех пользователей для обновления требуются права Администратора.");
                return -1;
            }
            try {
                Console.WriteLine("Получаю список файлов...");
                JObject serverFileList = await GetServerFileList();
                List<String> filesToUpdate = GetFilesToUpdate(serverFileList);

                if (filesToUpdate.Count > 0) {
                    if (await DownloadFiles(filesToUpdate)) {
                        Console.WriteLine("Файлы скачаны. Начинаю обновление.");
                        // Runs only after every download has succeeded, so the named mutex is held
                        // only once all new files are on disk.
                        SendEventToCloseProgram();
                        if (!MoveFiles(filesToUpdate)) {
                            Console.WriteLine("Не все файлы перенесены. Обновление не завершено.");
                            return 1;
                        }
                        Console.WriteLine("Обновление завершено.");
                    } else {
                        Console.WriteLine("Не все файлы скачаны. Обновление прервано.");
                        return 1;
                    }
                } else {
                    Console.WriteLine("Обновлений нет.");
                }
            } catch (Exception error) {
                Console.WriteLine(error.Message);
                return -2;
            }

            return 0;
        }

        private static async ValueTask<JObject> GetServerFileList() {
            var list = await client.GetStringAsync("files.json");
            return JObject.Parse(list);
        }

        private static List<String> GetFilesToUpdate(JObject serverList) {
            var filesToUpdate = new List<String>();

            using (MD5 md5 = MD5.Create()) {
                foreach (KeyValuePair<String, JToken> pair in serverList) {
                    String filename = pair.Key;
                    // The hash must be lowercase hex: the comparison below is ordinal, so "0A"
                    // never equals the computed "0a".
                    String serverHash = (String)pair.Value;
                    String localFile = filename.Replace('/', Path.DirectorySeparatorChar);
                    // Entries such as "../x" or absolute paths resolve outside the working
                    // directory and are skipped, not downloaded.
                    if (!IsInsideCurrentDirectory(localFile)) {
                        Console.Error.WriteLine("Недопустимый путь файла {0}", filename);
                        continue;
                    }
                    if (File.Exists(localFile)) {                        
                        using (FileStream stream = File.OpenRead(localFile)) {
                            byte[] hash = md5.ComputeHash(stream);
                            // MD5 yields 16 bytes, each written as two hex digits, giving 32
                            // characters.
                            var s = new System.Text.StringBuilder(32);
                            for (int i = 0; i < hash.Length; i++) {
                                s.Append(hash[i].ToString("x2"));
                            }
                            if (s.ToString() != serverHash) {
                                filesToUpdate.Add(filename);
                            }
                        }
                    } else {
                        filesToUpdate.Add(filename);
                    }
                }
            }

            return filesToUpdate;
        }

        private static bool IsInsideCurrentDirectory(String relativePath) {
            String baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                // The trailing separator stops "C:\app" from matching "C:\app2\file" as a prefix.
                baseDir += Path.DirectorySeparatorChar;
            }
            String fullPath = Path.GetFullPath(relativePath);
            // The match ignores case, so "C:\App\x" counts as inside "C:\app\".
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static Task<bool> DownloadFiles(List<String> filesToUpdate) {
            var tasks = new Task<bool>[filesToUpdate.Count];

            int i = 0;
            foreach (String url in filesToUpdate) {
                Console.WriteLine("Скачивается файл {0}", url);

                // All requests start at once; if GetAsync fails, t.Result throws and that task
                // becomes faulted instead of returning false.
                tasks[i++] = client.GetAsync(url).ContinueWith(t => {
                    HttpResponseMessage response = t.Result;
                    if (response.IsSuccessStatusCode) {
                        String fileSavePath = updatesDir + Path.DirectorySeparatorChar + url.Replace('/', Path.DirectorySeparatorChar);

                        String dirpath = Path.GetDirectoryName(fileSavePath);
                        if(dirpath != String.Empty && Directory.Exists(dirpath) == false){
                            Directory.CreateDirectory(dirpath);
                        }

                        var result = true;
                        using (var fileStream = new FileStream(fileSavePath, FileMode.Create, FileAccess.Write)) {
                            response.Content.CopyToAsync(fileStream).Wait();
                            result = true;
                        }
                        return result;
                    } else {
                        Console.Error.WriteLine("Ошибка скачивания файла {0}", url);
                        return false;
                    }
                });
            }

            return Task.Factory.ContinueWhenAll(tasks, antecedents => {
                foreach (Task<bool> task in antecedents) {
                    // Exception is checked first, so Result is never read on a faulted task; one
                    // failed or faulted download makes the whole result false.
                    if (task.Exception != null || task.Result == false) {
                        return false;
                    }
                }
                return true;
            });
        }

        // Отправляем программе сигнал о закрытии
        private static void SendEventToCloseProgram() {
            // Creates the named global mutex already owned by this process, holds it for two
            // seconds, then releases the handle before any file is moved.
            var mutex = new Mutex(true, "Global\\CyteraPrinterMutex");
            Thread.Sleep(2000);
            mutex.Close();
        }

        private static bool MoveFiles(List<String> filesToUpdate) {
            bool result = true;
            foreach (String file in filesToUpdate) {
                 String filePath = file.Replace('/', Path.DirectorySeparatorChar);
                try {
                    String dirpath = Path.GetDirectoryName(filePath);
                    if(dirpath != String.Empty && Directory.Exists(dirpath) == false){
                        Directory.CreateDirectory(dirpath);
                    }

                    Console.WriteLine("Перемещается файл {0}", file);

                    // The updater's own file is never overwritten: the new copy of a top-level
                    // "Updater.exe" goes to "Updater" plus the seconds since 1970 plus ".exe".
                    if (Path.GetFileNameWithoutExtension(filePath) == "Updater") {
                        String tmpUpdaterFilename = Path.GetDirectoryName(filePath) + "Updater" + (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString() + Path.GetExtension(filePath);
                        File.Move(updatesDir + Path.DirectorySeparatorChar + filePath, tmpUpdaterFilename, true);
                    } else {
                        File.Move(updatesDir + Path.DirectorySeparatorChar + filePath, filePath, true);
                    }
                }catch (Exception e) {
                    // A failed move is logged and the loop carries on, so the remaining files are
                    // still moved; the method then returns false.
                    Console.Error.WriteLine(e.Message);
                    result = false;
                }
            }
            return result;
        }
    }
}
