/*
 * Starts or stops a Windows service by name and waits up to one minute for the target state,
 * reporting success as a bool. Both methods get their controller from GetService, which disposes
 * every other controller it enumerated. Both turn any exception into a logged false result.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using log4net;

namespace Brarovo.Front.Api.CashRegisterServiceApp.Services
{
    public static class ServiceHelper
    {
        /// <summary>Логгер</summary>
        static readonly ILog Log = LogManager.GetLogger(typeof(ServiceHelper));

        /// <summary>
        /// Таймаут
        /// </summary>
        static readonly TimeSpan TimeoutTimespan = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Matches ServiceName exactly and case-sensitively, not the display name. A missing
        /// service throws InvalidOperationException, which TryStart and TryStop log as a warning
        /// and report as false.
        /// </summary>
        static ServiceController GetService(String serviceName)
        {
            if (serviceName == null)
                throw new ArgumentNullException(nameof(serviceName));

            var services = ServiceController.GetServices();
            var service = services.FirstOrDefault(c => c.ServiceName == serviceName);
            // Only the returned controller stays open, and its caller disposes it.
            foreach (var other in services.Where(c => c != service))
                other.Dispose();
            if (service == null)
                throw new InvalidOperationException("Unable to locate service '" + serviceName + "'");

            return service;
        }

        /// <summary>
        /// Попытка запустить сервис.
        /// </summary>
        /// <param name="serviceName">Имя сервиса</param>
        /// <returns>Был ли успешно запущен сервис</returns>
        public static bool TryStart(String serviceName)
        {
            try
            {
                using var service = GetService(serviceName);
                // A service that is already running counts as success without calling Start.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Log.Info($"Service already started. ServiceName: {serviceName}");
                    return true;
                }

                service.Start();
                // If Running is not reached within one minute, WaitForStatus throws; the general
                // catch below logs it as an error and returns false.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeoutTimespan);
            }
            catch (InvalidOperationException invOpEx)
            {
                Log.Warn($"InvalidOperationException was thrown while trying to start service. ServiceName: {serviceName}, Message: {invOpEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception was thrown while trying start service. ServiceName: {serviceName}, Message: {ex.Message}", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Попытка остановить сервис.
        /// </summary>
        /// <param name="serviceName">Имя сервиса</param>
        /// <returns>Был ли успешно остановлен сервис</returns>
        public static bool TryStop(String serviceName)
        {
            try
            {
                using var service = GetService(serviceName);
                // Only Stopped counts as already done; every other state, pending ones included,
                // goes on to Stop.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Log.Info($"Service already stopped. ServiceName: {serviceName}");
                    return true;
                }

                service.Stop();
                // A timeout here throws and ends in the general catch, so the method returns
                // false.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeoutTimespan);
            }
            catch (InvalidOperationException invOpEx)
            {
                Log.Warn($"InvalidOperationException was thrown while trying stop service. ServiceName: {serviceName}, Message: {invOpEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception was thrown while trying stop service. ServiceName: {serviceName}, Message: {ex.Message}", ex);
                return false;
            }

            return true;
        }
    }
}
