/*
 * Drives Windows services through the service control manager, with each call opening its own
 * handles and closing them before it returns. InstallAndStart, StartService and StopService follow
 * their request by polling GetServiceStatus until the wanted state is reached or 30 seconds pass.
 * A service that cannot be opened reads as NotFound from GetServiceStatus but makes the other
 * calls throw a Win32Exception. A manager that cannot be opened surfaces as
 * InvalidOperationException.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AgentInstaller.Utils.Installer
{
    /// <summary>
    /// Values 1 to 7 are the Win32 service states QueryServiceStatus reports, so dwCurrentState
    /// casts straight to this enum. NotFound and Unknown are extra values for a service that cannot
    /// be opened or queried.
    /// </summary>
    public enum ServiceState
    {
        Unknown = -1,
        NotFound = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    /// <summary>
    /// Windows service control through the service control manager (advapi32). It acts only on
    /// Windows: elsewhere the manager cannot be opened, ServiceIsInstalled reports false and the
    /// other calls throw with that reason.
    /// </summary>
    public static class Win32ServiceInstaller
    {
        /// <summary>
        /// Standard winsvc.h access rights, service type, start type, error control and stop
        /// control code.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const uint SERVICE_AUTO_START = 0x2;
        private const uint SERVICE_ERROR_NORMAL = 0x1;
        private const uint SERVICE_CONTROL_STOP = 0x1;

        /// <summary>
        /// Sequential layout matches the seven DWORD fields of the native SERVICE_STATUS, which the
        /// query and control calls fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint access, uint serviceType,
            uint startType, uint errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account, string password);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartService(IntPtr service, int argumentCount, string[] arguments);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr service, uint control, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr service, ref SERVICE_STATUS status);

        private static IntPtr OpenManager()
        {
            try
            {
                IntPtr manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (manager == IntPtr.Zero)
                {
                    // GetLastWin32Error is meaningful here because the imports set SetLastError.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return manager;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is Win32Exception)
            {
                // A missing advapi32 (not Windows) and a refused open both become
                // InvalidOperationException, the one type ServiceIsInstalled catches.
                throw new InvalidOperationException("Cannot open the Windows service control manager (Windows only): " + e.Message, e);
            }
        }

        /// <summary>Opens the service and runs action on it; the handles are always closed.</summary>
        private static T WithService<T>(string serviceName, Func<IntPtr, T> action)
        {
            IntPtr manager = OpenManager();
            try
            {
                // Unlike GetServiceStatus, a service that cannot be opened is an error here.
                IntPtr service = OpenService(manager, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the service " + serviceName);
                }
                try
                {
                    return action(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }

        public static bool ServiceIsInstalled(string serviceName)
        {
            try
            {
                // Unknown, a service that opened but could not be queried, still counts as
                // installed.
                return GetServiceStatus(serviceName) != ServiceState.NotFound;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static ServiceState GetServiceStatus(string serviceName)
        {
            IntPtr manager = OpenManager();
            try
            {
                IntPtr service = OpenService(manager, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    // Any OpenService failure, not only a missing service, is reported as
                    // NotFound.
                    return ServiceState.NotFound;
                }
                var status = new SERVICE_STATUS();
                bool queried = QueryServiceStatus(service, ref status);
                // The service handle is closed before the result is chosen, and the manager is
                // closed in finally.
                CloseServiceHandle(service);
                return queried ? (ServiceState)status.dwCurrentState : ServiceState.Unknown;
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }

        /// <summary>Creates the service (auto start) and starts it; progress goes into sb.</summary>
        public static void InstallAndStart(string serviceName, string displayName, string binPath, StringBuilder sb)
        {
            IntPtr manager = OpenManager();
            try
            {
                // Null account and password run the service as LocalSystem. Own-process,
                // auto-start and normal error control come from the constants.
                IntPtr service = CreateService(manager, serviceName, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binPath, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot create the service " + serviceName);
                }
                // Only creation needs this handle; the start below reopens the service by name.
                CloseServiceHandle(service);
                sb.AppendLine("Agent service installed.");
            }
            finally
            {
                CloseServiceHandle(manager);
            }
            // This runs after the manager is closed. If the start throws, sb already holds the
            // installed line and the service stays created.
            StartService(serviceName);
            sb.AppendLine("Agent service started.");
        }

        public static void StartService(string serviceName)
        {
            // The lambda returns 0 only to give WithService a result type. A false from
            // StartService becomes a throw carrying the last Win32 error.
            WithService(serviceName, service => StartService(service, 0, null) ? 0 : throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot start the service " + serviceName));
            WaitForStatus(serviceName, ServiceState.Running);
        }

        public static void StopService(string serviceName)
        {
            var status = new SERVICE_STATUS();
            // SERVICE_CONTROL_STOP only asks the service to stop; the wait below polls until it
            // reports Stopped.
            WithService(serviceName, service => ControlService(service, SERVICE_CONTROL_STOP, ref status) ? 0 : throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot stop the service " + serviceName));
            WaitForStatus(serviceName, ServiceState.Stopped);
        }

        public static void Uninstall(string serviceName)
        {
            // DeleteService marks the service for deletion. The manager removes it once it is not
            // running and every handle to it is closed.
            WithService(serviceName, service => DeleteService(service) ? 0 : throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot remove the service " + serviceName));
        }

        /// <summary>Waits up to 30 s for the service to reach the state.</summary>
        private static void WaitForStatus(string serviceName, ServiceState wanted)
        {
            // 60 polls 500 ms apart make the 30 seconds. After the last poll it returns without
            // error whether or not the state was reached.
            for (int i = 0; i < 60 && GetServiceStatus(serviceName) != wanted; i++)
            {
                Thread.Sleep(500);
            }
        }
    }
}
