/*
 * Starts the app behind a splash window, installs crash logging for three kinds of unhandled
 * exception, and passes an optional report archive from the command line to the main window. The
 * splash runs on its own STA thread with its own dispatcher, so its fade can run while the main
 * thread builds the main window. Startup fades the splash in, shows the main window at zero
 * opacity, fades it in, then fades out and closes the splash. Every error handler and the startup
 * failure path write through WriteCrashLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AlleVex.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Static guard against stacking warning dialogs: MessageBox.Show runs a modal message
        /// loop, so another dispatcher exception can arrive while a dialog is still open.
        /// </summary>
        private static bool _isShowingCrashDialog = false;
        private string? _startupReportArchivePath;

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            base.OnStartup(e);
            // Takes the first argument that passes IsGarretoArchivePath, or null when none does,
            // and MainWindow then receives null.
            _startupReportArchivePath = e.Args.FirstOrDefault(IsGarretoArchivePath);
            // The task is discarded because ShowMainWindowAsync catches its own failures, logs
            // them and shuts down.
            _ = ShowMainWindowAsync();
        }

        private async Task ShowMainWindowAsync()
        {
            StartupSplashHandle? splash = null;

            try
            {
                splash = await StartupSplashHandle.ShowAsync();
                await splash.FadeToAsync(1, 180);
                await Task.Delay(250);

                // The window starts fully transparent so FadeWindowAsync can bring it from 0 to 1.
                var mainWindow = new MainWindow(_startupReportArchivePath)
                {
                    Opacity = 0
                };

                MainWindow = mainWindow;
                // After this, closing the main window ends the application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
                mainWindow.Activate();
                // Yields at Render priority so the window is laid out and drawn once before the
                // fade starts.
                await Dispatcher.Yield(DispatcherPriority.Render);
                await FadeWindowAsync(mainWindow, 1, 220);
                await splash.FadeToAsync(0, 160);
                await splash.CloseAsync();
            }
            catch (Exception ex)
            {
                WriteCrashLog(ex);

                // splash is still null when ShowAsync itself failed, so there is nothing to close.
                if (splash != null)
                    await splash.CloseAsync();

                MessageBox.Show(
                    $"AlleVex could not finish opening.\n\nError:\n{ex.Message}",
                    "AlleVex startup error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                Shutdown(1);
            }
        }

        /// <summary>
        /// The animation sets no From value, so it starts at the window's current opacity, and
        /// HoldEnd keeps the target afterwards; the task completes from the Completed event.
        /// </summary>
        private static Task FadeWindowAsync(Window window, double targetOpacity, int milliseconds)
        {
            var completion = new TaskCompletionSource<object?>();
            var animation = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = TimeSpan.FromMilliseconds(milliseconds),
                FillBehavior = FillBehavior.HoldEnd,
                EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            };

            animation.Completed += (_, _) => completion.TrySetResult(null);
            window.BeginAnimation(UIElement.OpacityProperty, animation);
            return completion.Task;
        }

        /// <summary>
        /// Wraps a window owned by another thread, so every access goes through that thread's
        /// dispatcher.
        /// </summary>
        private sealed class StartupSplashHandle
        {
            private readonly StartupWindow _window;
            private readonly Dispatcher _dispatcher;

            private StartupSplashHandle(StartupWindow window, Dispatcher dispatcher)
            {
                _window = window;
                _dispatcher = dispatcher;
            }

            /// <summary>
            /// The handle is returned before Dispatcher.Run starts pumping, so the awaiting caller
            /// resumes while the splash thread keeps processing.
            /// </summary>
            public static Task<StartupSplashHandle> ShowAsync()
            {
                var completion = new TaskCompletionSource<StartupSplashHandle>();
                var thread = new Thread(() =>
                {
                    try
                    {
                        var splash = new StartupWindow { Opacity = 0 };
                        splash.Show();
                        completion.TrySetResult(new StartupSplashHandle(splash, Dispatcher.CurrentDispatcher));
                        // Blocks until CloseAsync requests dispatcher shutdown. Because the thread
                        // is a background thread, it does not keep the process alive.
                        Dispatcher.Run();
                    }
                    catch (Exception ex)
                    {
                        // If the result was already set, an exception here leaves the task
                        // unchanged, because TrySetException does nothing on a completed task.
                        completion.TrySetException(ex);
                    }
                })
                {
                    IsBackground = true,
                    Name = "AlleVex startup animation"
                };

                // WPF windows need an STA thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                return completion.Task;
            }

            /// <summary>
            /// Builds and starts the animation on the splash thread. The task completes when the
            /// animation ends, for example 0 to 1 over 180 ms during startup.
            /// </summary>
            public Task FadeToAsync(double targetOpacity, int milliseconds)
            {
                var completion = new TaskCompletionSource<object?>();
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    var animation = new DoubleAnimation
                    {
                        To = targetOpacity,
                        Duration = TimeSpan.FromMilliseconds(milliseconds),
                        FillBehavior = FillBehavior.HoldEnd,
                        EasingFunction = new CubicEase
                        {
                            EasingMode = EasingMode.EaseOut
                        }
                    };

                    animation.Completed += (_, _) => completion.TrySetResult(null);
                    _window.BeginAnimation(UIElement.OpacityProperty, animation);
                }));
                return completion.Task;
            }

            public Task CloseAsync()
            {
                var completion = new TaskCompletionSource<object?>();
                // The finally block shuts down the dispatcher and completes the task even if Close
                // throws. The task only means shutdown was requested, not that the thread has
                // exited.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _window.Close();
                    }
                    finally
                    {
                        // Background priority lets work already queued on the splash dispatcher
                        // run first.
                        _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                        completion.TrySetResult(null);
                    }
                }));
                return completion.Task;
            }
        }

        private static bool IsGarretoArchivePath(string value)
        {
            // The extension check comes first, so the disk is touched only for names such as
            // "x.BPDIAG", which matches because the comparison ignores case.
            return Path.GetExtension(value).Equals(".bpdiag", StringComparison.OrdinalIgnoreCase)
                   && File.Exists(value);
        }

        private static void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrashLog(e.Exception);

            if (!_isShowingCrashDialog)
            {
                _isShowingCrashDialog = true;

                MessageBox.Show(
                    $"AlleVex caught a UI error and saved a crash log.\n\nThe app will try to continue running.\n\nError:\n{e.Exception.Message}",
                    "AlleVex error caught",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                _isShowingCrashDialog = false;
            }

            // Marking the exception handled keeps the app running after the warning.
            e.Handled = true;
        }

        private static void OnUnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be any object, and non-Exception values are not logged.
            if (e.ExceptionObject is Exception ex)
            {
                WriteCrashLog(ex);
            }
        }

        private static void OnUnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            WriteCrashLog(e.Exception);
            // Logs the exception, then marks it observed so it is not treated as unhandled.
            e.SetObserved();
        }

        /// <summary>
        /// Writes to a Logs folder under LocalApplicationData, one file per second named
        /// crash_yyyyMMdd_HHmmss.txt. Exception.ToString records the type, message, stack trace and
        /// inner exceptions.
        /// </summary>
        private static void WriteCrashLog(Exception exception)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlleVex",
                    "Logs"
                );

                Directory.CreateDirectory(folder);

                var file = Path.Combine(
                    folder,
                    $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                );

                File.AppendAllText(file, exception + Environment.NewLine); // a second error in the same second is kept too
            }
            catch
            {
                // Do not throw from crash logger.
            }
        }
    }
}
