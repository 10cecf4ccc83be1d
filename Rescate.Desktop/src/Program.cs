namespace Rescate.Desktop;
using System;
using System.Windows;

/// <summary>
/// Starts the after-recovery window: args[0] is the case folder, args[1] the review folder under it.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args) => new Application().Run(new AfterRecoveryWindow(AppContext.BaseDirectory, args[0], args[1]));
}
