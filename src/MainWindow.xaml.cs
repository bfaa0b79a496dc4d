/*
 * Hosts the main window: it binds the view model, polls hotkeys every rendered frame and runs the
 * view model's load command once the window loads. After the native handle exists, it hooks window
 * messages and gives the handle to the MSFS connection, so SimConnect's custom message is routed
 * to the active MSFS connection. Mouse handlers toggle the resources popup and drag the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using FenvaTia.NET.Models.Game;
using FenvaTia.NET.ViewModels;
using Serilog;

namespace FenvaTia.NET;

public partial class MainWindow : Window
{
    private const int WM_USER_SIMCONNECT = 0x0402;

    public MainWindow(MainWindowViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
        // Rendering fires once per frame, so hotkeys are checked at the frame rate.
        System.Windows.Media.CompositionTarget.Rendering += new EventHandler(vm.CheckHotkeys);
        WindowChrome.SetWindowChrome(this, new WindowChrome());           
        // Initialises the notifications and shows the welcome notification.
        Loaded += (_, _) => vm.WindowLoadedCommand.Execute(null);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
    {
        // Handle messages...
        handled = false;
        if (msg == WM_USER_SIMCONNECT)
        {
            Log.Verbose("Received WndProc message 0x{msg:x}", msg);
            
            // Get message (From MSFS)
            if (App.ConnectionService?.GameManager.ActiveGameConnection is MSFSConnection msfs) msfs.ReceiveMessage();
            // Only the SimConnect message is marked handled; everything else falls through to
            // default processing.
            handled = true;
        }
        return IntPtr.Zero;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var mainWindowPtr = new WindowInteropHelper(this).Handle;
        // The handle exists only from this point, which is why the hook is not installed in the
        // constructor.
        var mainWindowSrc = HwndSource.FromHwnd(mainWindowPtr)!;
        mainWindowSrc.AddHook(WndProc);
        // SimConnect posts its messages to this window.
        MSFSConnection.WindowHandle = mainWindowPtr;
    }

    private void Resources_Click(object sender, RoutedEventArgs e)
    {
        popup_resources.IsOpen = !popup_resources.IsOpen;
    }
        
    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // Closed first because DragMove blocks until the left button is released.
            popup_resources.IsOpen = false;
            DragMove();
        }
    }
}
