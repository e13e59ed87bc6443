/*
 * Lets only one copy of the program run at a time by way of a named mutex that the first process
 * creates and owns. That process sets up Windows Forms and runs the main form until exit,
 * releasing the mutex on exit and again in the final cleanup. A later process finds the mutex
 * already there, shows a notice and returns.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Spanreed
{
    static class Program
    {
        private static Mutex mutex = null;

        [STAThread]
        static void Main()
        {
            // Create a mutex to ensure only one instance is running
            bool createdNew;
            // Passing true asks for initial ownership, and createdNew reports whether this call
            // made the mutex; that flag alone decides whether this is the first instance.
            mutex = new Mutex(true, "SpanreedApplicationMutex", out createdNew);

            try
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // Ensure mutex is released when the application exits
                    Application.ApplicationExit += (s, e) =>
                    {
                        // Any failure to release or dispose is swallowed, so exit goes on; the
                        // finally block below may close the mutex a second time.
                        if (mutex != null)
                        {
                            try
                            {
                                mutex.ReleaseMutex();
                                mutex.Dispose();
                            }
                            catch { }
                        }
                    };

                    try
                    {
                        Application.Run(new Form1());
                    }
                    catch (Exception ex)
                    {
                        // An exception escaping the message loop, including one thrown while
                        // building the main form, is reported here.
                        MessageBox.Show(
                            $"Application failed to start: {ex.Message}",
                            "Critical Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Another instance of Spanreed is already running.",
                        "Application Running",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    // Don't exit here, let the finally block handle cleanup
                }
            }
            finally
            {
                // Release the mutex when we're done
                if (mutex != null && createdNew)
                {
                    mutex.Close();
                    mutex = null;
                }
            }
        }
    }
}
