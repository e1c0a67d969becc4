/*
 * Shows the WindowUsers dialog on its own STA thread and hands back its result. StartWindow
 * creates the thread and the window, ThreadJoin waits for that thread to end, and GetResult then
 * reads the window's Result. All three share static fields, so a second StartWindow call replaces
 * the first call's thread, window and token source.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api.TalnotixDriverPlugin.Windows.View;

namespace Resto.Front.Api.TalnotixFiscalDriverPlugin.Helpers
{
    internal static class PluginStartWindowHelpers
    {
        private static WindowUsers _windowUsers;
        private static Thread _thread;
        /// <summary>
        /// Cancelled from the window's Closed handler once the dialog goes away.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;

        public static void StartWindow()
        {
            _cancellationTokenSource = new CancellationTokenSource();

            // Окно запускается на отдельном потоке
            _thread = new Thread(() =>
            {
                _windowUsers = new WindowUsers
                {
                    ShowActivated = true
                };
                _windowUsers.Closed += (sender, args) =>
                {
                    _cancellationTokenSource.Cancel();
                };

                // Called on the thread that owns this dispatcher, so the call runs at once, before
                // ShowDialog starts.
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    PutWindowForeground(_windowUsers);
                });
                _windowUsers.ShowDialog();

                // Reached only after ShowDialog returns; it stops this thread's dispatcher so the
                // thread can finish.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            });

            // WPF windows can only be created on an STA thread.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public static void ThreadJoin()
        {
            // Blocks until the dialog has closed. StartWindow must run first, or _thread is null.
            _thread.Join();
        }

        /// <summary>
        /// Возвращает результат авторизации пользователя в кассовой программе
        /// </summary>
        public static Tuple<int, string, string> GetResult()
        {
            // Meaningful only after ThreadJoin has returned, because the window fills Result while
            // it is open.
            return _windowUsers.Result;
        }

        // Установка фокуса на окно
        private static void PutWindowForeground(Window window)
        {
            try
            {
                window.Activate();
                window.Topmost = true;
                window.Focus();
            }
            catch (Exception)
            {
            }
        }
    }
}
