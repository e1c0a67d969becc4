using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.TalnotixFiscalDriverPlugin;
using Resto.Front.Api.DravoRia.TalnotixChequeTaskProcessors;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.Exceptions;
using static Resto.Front.Api.DravoRia.TalnotixChequeTaskProcessors.TalnotixBeforeDoCheque;

namespace Resto.Front.Api.DravoRia
{

    [PluginLicenseModuleId(21063501)]
    public class TalnotixFiscalDriverPlugin : IFrontPlugin, IDisposable
    {
        // Держим список всех подписок
        private readonly List<IDisposable> subscriptions;

        // True once this plug-in has started its own UI dispatcher, the only one it shuts down.
        private static bool _ownUiDispatcher;

        /// <summary>
        /// Order matters: culture comes before the factory so its labels are localized, and the
        /// launcher is started before the factory reads the VAT table through it.
        /// </summary>
        public TalnotixFiscalDriverPlugin()
        {
            //Обновляем библиотеку
            LibraryUpdaterFromMelnovia.Update();

            // Load localization resources in constructor
            ReinitializeCulture();
            ExternalCommandLauncher.Start();

            subscriptions = new List<IDisposable>();
            // First access builds the default settings and queries the register for taxes.
            var factory = TalnotixFactory.Instance;
            
            var talnotixTaskProcessor = new TalnotixChequeTaskProcessor();

            try
            {
                // очень важно сделать перед выполнением любого кода плагина проверку лицензии
                subscriptions.Add(PluginContext.Operations.RegisterBeforeFormatDocumentHandler(BeforeFormatDocumentHelpers.BeforeFormatDocumentHandler));
                subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(factory));

                //Регистрируем процессор для обработки чеков(ВЫВОД ИНФОРМАЦИИ НА ПИРИФЕРИЙНЫЕ УСТРОЙСТВА (КАССА,ПТК)
                subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(talnotixTaskProcessor));
                // Host culture changes are applied again to this plugin's threads.
                subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures => ReinitializeCulture(cultures.Item1, cultures.Item2)));
            
                //Информация о окне которое мы сейчас отображаем
                subscriptions.Add(PluginContext.Notifications.ScreenChanged
                    .OfType<IScreen>()
                    .Subscribe(CurrentScreenInfo.OnScreenChanged));

                //Слушаем на события в RMS
                subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(OnBeforeDoCheque));
                // Single throws if no point of sale, or more than one, uses the last register
                // created, so Register must already be set.
                subscriptions.Add(PluginContext.Notifications.BillChequePosResolving.Subscribe(_ =>
                {
                    return PluginContext.Operations.GetHostTerminalPointsOfSale().Single(pos => pos.CashRegister.Id == TalnotixFactory.Register.DeviceId);
                }));
                InitializeUiDispatcher();
            }
            catch (LicenseRestrictionException exception)
            {
                // Subscriptions added before the failure stay in the list and are released in
                // Dispose.
                PluginContext.Log.Warn(exception.Message);

                PluginContext.Shutdown();
                return;
            }
            catch (PaymentSystemRegistrationException exception)
            {
                PluginContext.Log.WarnFormat("TalnotixCashRegister.ctor :: '{0}' wasn't registered. Reason: {1}",
                    factory.FactoryCode, exception.Message);

                PluginContext.Shutdown();
                return;
            }

            PluginContext.Log.InfoFormat("TalnotixCashRegister.ctor :: '{0}' was successfully registered on server.",
                factory.FactoryCode);
        }

        /// <summary>
        /// Вызывается при завершении работы с плагином
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Null if the constructor threw before the list was created.
                if (subscriptions != null)
                {
                    foreach (var subscription in subscriptions)
                    {
                        subscription?.Dispose();
                    }
                }
                // Subscriptions are released first, then the dispatcher (if this plug-in started
                // one) and the launcher.
                if (_ownUiDispatcher) ShutdownUiDispatcher();
                ExternalCommandLauncher.Dispose();
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown; steps after the failing one are skipped.
                PluginContext.Log.DebugError("Exception", e);
            }
        }

        /// <summary>
        /// (Пере)Инициализация кулчуры и интернационализации ресурсов plugin
        /// </summary>
        /// <param name="culture">Культура (например, "ru-RU")</param>
        /// <param name="uiCulture">Культура (например, "ru-RU")</param>
        private void ReinitializeCulture(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // Both values are null only on the call from the constructor, and then the host
            // terminal settings are used.
            if (culture == null && uiCulture == null)
            {
                var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = hostTerminalSettings.Culture;
                uiCulture = hostTerminalSettings.UICulture;
            }

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            // Threads started later, such as the dispatcher and dialog threads, get this culture
            // by default.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        private static void InitializeUiDispatcher()
        {
            // Only one WPF Application may exist per AppDomain, so an existing one is reused and
            // no thread is started.
            if (Application.Current != null)
            {
                return;
            }

            // We need a dispatcher to create UI elements outside the host's main thread
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // Create separate thread that runs dispatcher
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after the first Startup, which releases the
                    // waiting constructor.
                    startupHandler = (s, e) =>
                    {
                        // Signal that calling thread can continue
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    // With OnExplicitShutdown, Run blocks this thread until the dispatcher is shut
                    // down, even when no windows are open.
                    app.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                // The constructor waits for Startup here, so Application.Current is set once this
                // method returns.
                thread.Start();

                // Wait for dispatcher thread to start
                uiThreadStartedSignal.WaitOne();
                _ownUiDispatcher = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Queues the shutdown and returns without waiting for it.
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
