/*
 * ServiceBinder uses reflection to register every method marked JsonRpcMethod on a service
 * instance with a session handler. For each method it builds a map from parameter name to type,
 * ends the map with "returns", and creates a typed delegate bound to that instance. ServiceMain is
 * one such service, providing host utilities: version, log path and log contents, serial port
 * names, disk and memory load, starting the updater, rebooting, and balance access through
 * Program.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.IO.Ports;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using NLog.Targets;
using NLog;

namespace MilaLin.JsonRpc
{
    public static class ServiceBinder
    {
        /// <summary>
        /// Привязка всех функций объекта, отмеченных атрибутом <c>JsonRpcMethod</c> к удаленным вызовам JSON-RPC стандартным обработчиком
        /// </summary>
        /// <typeparam name="T">тип привязываемого объекта</typeparam>
        public static void BindService<T>() where T : new()
        {
            // Binds a new instance of T to the handler's default session.
            BindService<T>(Handler.DefaultSessionId());
        }
        /// <summary>
        /// Привязка всех функций объекта, отмеченных атрибутом <c>JsonRpcMethod</c> к удаленным вызовам JSON-RPC для сессии <c>sessionID</c>
        /// </summary>
        /// <typeparam name="T">тип привязываемого объекта</typeparam>
        /// <param name="sessionID">ID сессии</param>
        public static void BindService<T>(string sessionID) where T : new()
        {
            // Each call creates a fresh T, so binding twice yields two separate instances.
            BindService(sessionID, new T());
        }

        public static void BindService(string sessionID, object instance)
        {
            // Non-public instance methods are included; static methods are never bound.
            foreach (MethodInfo method in instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => m.GetCustomAttributes(typeof(JsonRpcMethodAttribute), false).Length > 0))
            {
                // Expression.GetDelegateType treats the last type as the return type, so parameter
                // types go in first in declaration order and "returns" is added last.
                var map = new Dictionary<string, Type>();
                // Хранятся только значения параметров по умолчанию. Используются в случае, 
                // когда параметры по умолчанию переданы в виде аргументов со значением null
                var nullDefaults = new Dictionary<string, object>(); 
                ParameterInfo[] infos = method.GetParameters();
                foreach (var pi in infos)
                {
                    object[] attrs = pi.GetCustomAttributes(typeof(JsonRpcParamAttribute), false);
                    string paramName;
                    if (attrs.Length > 0)
                    {
                        // A JsonRpcParam attribute with a null or empty name falls back to the
                        // declared parameter name.
                        paramName = ((JsonRpcParamAttribute)attrs[0]).JsonParamName;
                        if (paramName == null || String.IsNullOrEmpty(paramName))
                            paramName = pi.Name;
                    }
                    else paramName = pi.Name;
                    // A parameter named "returns", or two parameters mapped to the same JSON name,
                    // make Add throw ArgumentException.
                    map.Add(paramName, pi.ParameterType);
                    // Default values are kept only for optional parameters, so they can stand in
                    // when a caller sends null for one.
                    if (pi.IsOptional)
                        nullDefaults.Add(paramName, pi.DefaultValue);
                }
                var returnType = method.ReturnType;

                map.Add("returns", returnType);

                // A method carrying several JsonRpcMethod attributes is registered once under each
                // name.
                foreach (JsonRpcMethodAttribute attr in method.GetCustomAttributes(typeof(JsonRpcMethodAttribute), false))
                {
                    string methodName = (attr.JsonMethodName == String.Empty ? method.Name : attr.JsonMethodName);
                    Delegate function = Delegate.CreateDelegate(Expression.GetDelegateType(map.Values.ToArray()), instance, method);
                    // Добавляем функцию
                    Handler.GetSessionHandler(sessionID).MetaData.AddService(methodName, map, nullDefaults, function);
                }
            }
        }
    }

    class ServiceMain : Service
    {
        /// <summary>
        /// version is cached statically after the first call, and every later call returns the same
        /// string.
        /// </summary>
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        static Process m_updater = null;
        static string version = null;

        [JsonRpcMethod]
        public string GetVersion()
        {
            if (version == null)
            {
                version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            }

            return version;
        }
        
        [JsonRpcMethod]
        public string GetLogFilePath()
        {
            // Looks up the NLog target named "logfile" and renders its file-name layout with the
            // current time, so date-based names resolve to the current file. Returns null when no
            // such target exists.
            FileTarget target = LogManager.Configuration.FindTargetByName<FileTarget>("logfile");

            if (target != null)
            {
                LogEventInfo logEventInfo = new LogEventInfo {TimeStamp = DateTime.Now};
                return Path.GetFullPath(target.FileName.Render(logEventInfo));
            }

            return null;
        }

        [JsonRpcMethod]
        public string[] GetComPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary> Получить текстовый файл из папки, доступной из интернета </summary>
        /// <param name="fileName"> Имя файла, может содержать относительный путь </param>
        /// <returns> Содержимое файла в виде строки </returns>
        [JsonRpcMethod]
        public string GetLogFilePlain(string fileName)
        {
            // For example, "../x.txt" resolves outside logs and is refused. The trailing separator
            // on the root also keeps a sibling such as "logs2" from matching.
            string filePath = Path.Combine("logs", fileName);
            string logsRoot = Path.GetFullPath("logs") + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(logsRoot, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("Доступ запрещен");
            }
            return File.ReadAllText(filePath, Encoding.UTF8);
        }

        /// <summary> Получить информацию про заполненность диска </summary>
        /// <returns> Текущий процент заполнения диска от 0 до 100 </returns>
        [JsonRpcMethod]
        public int GetDiskLoad()
        {
            // The drive root of the application directory, for example "C:\", is matched by name
            // against each drive.
            string curDrive = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.Name == curDrive)
                {
                    // Computed in long arithmetic: 25 GB free of 100 GB gives 100 - 25 = 75.
                    return 100 - (int)(100 * drive.AvailableFreeSpace / drive.TotalSize);
                };
            }

            // 0 is returned when no drive name matches the root.
            return 0;
        } 

        /// <summary> Получить информацию про заполненность RAM </summary>
        /// <returns> Текущий процент заполнения RAM от 0 до 100 </returns>
        [JsonRpcMethod]
        public int GetMemoryLoad()
        {
            var info = new Microsoft.VisualBasic.Devices.ComputerInfo();

            // Uses the same formula: 2 GB free of 8 GB gives 100 - 25 = 75.
            return 100 - (int)(100 * info.AvailablePhysicalMemory / info.TotalPhysicalMemory);
        } 
    
        [JsonRpcMethod]
        public bool Update()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Only one updater runs at a time; while one is still running, no new process is
                // started.
                if (m_updater == null || m_updater.HasExited)
                {
                    m_updater = System.Diagnostics.Process.Start(new ProcessStartInfo
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            FileName = "Updater.exe",
                            Arguments = "--silent"
                        }
                    );

                    // Waits up to 2 seconds, so an updater that fails immediately reports its exit
                    // code in the check below.
                    m_updater.WaitForExit(2*1000);
                }
                
                // Returns true while the updater is still running or after it exits with 0; a
                // non-zero exit code gives false.
                return m_updater != null && !(m_updater.HasExited && m_updater.ExitCode != 0);
            }
            else
            {
                throw new NotImplementedException("Update not implemented");
            }
        }
        
        [JsonRpcMethod]
        public void Reboot()
        {
            try
            {
                // Forces an immediate restart; a failure to start shutdown.exe is logged, and the
                // call still returns normally.
                System.Diagnostics.Process.Start(@"shutdown.exe", @"/r /f /t 0");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        
        [JsonRpcMethod]
        public double GetBalance()
        {
            return Program.GetBalance();
        }
        
        [JsonRpcMethod]
        public void DecreaseBalance(double value)
        {
            // The balance is decreased by adding the negated value.
            Program.AddBalance(-value);
        }
        
        [JsonRpcMethod]
        public void ClearBalance()
        {
            Program.ClearBalance();
        }
    }
}
