/*
 * Builds a macOS menu-bar status item by sending Objective-C messages through objc_msgSend
 * bindings, reaching the AppKit classes by class name and selector at runtime. Initialize must run
 * first: it stores the window to reopen, creates the status item with an image, and attaches a
 * two-item menu. Each menu item targets this NSObject's handle and uses a selector matching an
 * Export attribute, so AppKit calls WindowShowHideAction or AppExit on this instance. The
 * show/hide action toggles between focusing, closing and reopening the MAUI window.
 */
using Microsoft.Maui.Controls;
using ObjCRuntime;
using AppKit;
using Foundation;
using BrivaVo.ConnectHub3.Maui.Services;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Maui.MacCatalyst;

public class TrayService : NSObject, ITrayService
{
    /// <summary>
    /// The shared bar returned by the NSStatusBar class's systemStatusBar message; statusBarObj
    /// below holds the class object itself.
    /// </summary>
    private NSObject systemStatusBarObj;
    private NSObject statusBarObj;
    private NSObject statusBarItem;
    private NSObject statusBarButton;
    private NSObject statusBarImage;
    private NSObject statusBarMenu;
    /// <summary>
    /// Window handed to Initialize; the show/hide action reopens it when MAUI has no window left.
    /// </summary>
    private Window mainWindow;

    /// <summary>
    /// One native entry point, objc_msgSend, is bound under several names so each extern fixes the
    /// argument and return types for one call shape.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern IntPtr IntPtr_objc_msgSend_nfloat(IntPtr receiver, IntPtr selector, nfloat arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern IntPtr IntPtr_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern void void_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern void void_objc_msgSend_bool(IntPtr receiver, IntPtr selector, bool arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    public static extern IntPtr IntPtr_objc_msgSend_str(IntPtr receiver, IntPtr selector, IntPtr title, IntPtr action, IntPtr keyEquivalent);

    public Action ClickHandler { get; set; }

    /// <summary>
    /// initialize
    /// </summary>
    public async Task Initialize(Window window)
    {
        mainWindow = window;

        statusBarObj = Runtime.GetNSObject(Class.GetHandle("NSStatusBar"));
        systemStatusBarObj = statusBarObj.PerformSelector(new Selector("systemStatusBar"));

        // An item length of -1 is AppKit's variable-length constant, so the item sizes itself to
        // its content.
        statusBarItem = Runtime.GetNSObject(IntPtr_objc_msgSend_nfloat(systemStatusBarObj.Handle, Selector.GetHandle("statusItemWithLength:"), -1));
        statusBarButton = Runtime.GetNSObject(IntPtr_objc_msgSend(statusBarItem.Handle, Selector.GetHandle("button")));

        // Objective-C objects are built in two steps, alloc and then an init message; the image is
        // read from tray.png under the bundle's Contents/Resources/Platforms/MacCatalyst folder.
        statusBarImage = Runtime.GetNSObject(IntPtr_objc_msgSend(Class.GetHandle("NSImage"), Selector.GetHandle("alloc")));
        NativeHandle path = NSString.CreateNative(Path.Combine(NSBundle.MainBundle.BundlePath, "Contents", "Resources", "Platforms", "MacCatalyst", "tray.png"));
        var initializedImage = IntPtr_objc_msgSend_IntPtr(statusBarImage.Handle, Selector.GetHandle("initWithContentsOfFile:"), path);
        void_objc_msgSend_IntPtr(statusBarButton.Handle, Selector.GetHandle("setImage:"), statusBarImage.Handle);
        // Template images are tinted by AppKit to suit the menu bar appearance.
        void_objc_msgSend_bool(initializedImage, Selector.GetHandle("setTemplate:"), true);

        // The inner call allocates the NSMenu and the outer one initialises it.
        statusBarMenu = Runtime.GetNSObject(IntPtr_objc_msgSend(IntPtr_objc_msgSend(Class.GetHandle("NSMenu"), Selector.GetHandle("alloc")), Selector.GetHandle("init")));

        // The title comes from the localised resources and the key equivalent is an empty string,
        // so the item has no keyboard shortcut; if the wrapper is null the item is skipped.
        NSObject showHideMenuItem = Runtime.GetNSObject(IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("alloc")));
        if (showHideMenuItem is not null)
        {
            IntPtr_objc_msgSend_str(showHideMenuItem.Handle, Selector.GetHandle("initWithTitle:action:keyEquivalent:"),
                NSString.CreateNative(BrivaVo.ConnectHub3.Maui.Properties.Resources.WindowShowHide),
                new Selector("WindowShowHideAction:").Handle,
                NSString.CreateNative(""));

            // Targeting this instance's handle makes AppKit send the action selector here; the
            // selector name must match the Export attribute on the handler.
            void_objc_msgSend_IntPtr(showHideMenuItem.Handle, Selector.GetHandle("setTarget:"), Handle);
            void_objc_msgSend_IntPtr(showHideMenuItem.Handle, Selector.GetHandle("setAction:"), new Selector("WindowShowHideAction:").Handle);

            void_objc_msgSend_IntPtr(statusBarMenu.Handle, Selector.GetHandle("addItem:"), showHideMenuItem.Handle);
        }

        NSObject exitMenuItem = Runtime.GetNSObject(IntPtr_objc_msgSend(Class.GetHandle("NSMenuItem"), Selector.GetHandle("alloc")));
        if (exitMenuItem is not null)
        {
            IntPtr_objc_msgSend_str(exitMenuItem.Handle, Selector.GetHandle("initWithTitle:action:keyEquivalent:"),
                NSString.CreateNative(BrivaVo.ConnectHub3.Maui.Properties.Resources.AppExit),
                new Selector("AppExit:").Handle,
                NSString.CreateNative(""));

            void_objc_msgSend_IntPtr(exitMenuItem.Handle, Selector.GetHandle("setTarget:"), Handle);
            void_objc_msgSend_IntPtr(exitMenuItem.Handle, Selector.GetHandle("setAction:"), new Selector("AppExit:").Handle);

            void_objc_msgSend_IntPtr(statusBarMenu.Handle, Selector.GetHandle("addItem:"), exitMenuItem.Handle);
        }

        // With a menu attached, clicking the status item opens the menu.
        void_objc_msgSend_IntPtr(statusBarItem.Handle, Selector.GetHandle("setMenu:"), statusBarMenu.Handle);
    }

    /// <summary>
    /// Export registers the method with the Objective-C runtime under this selector, which
    /// Initialize uses as the menu action.
    /// </summary>
    [Export("WindowShowHideAction:")]
    private void WindowShowHideAction(NSObject sender)
    {
        // Any exception from the native calls is caught and dropped, so a menu click ends quietly.
        try
        {
            // No MAUI window means all were closed, so the stored window is reopened below.
            var mauiWindow = Application.Current.Windows.FirstOrDefault();
            if (mauiWindow is not null)
            {
                var app = Runtime.GetNSObject(Class.GetHandle("NSApplication")).PerformSelector(new Selector("sharedApplication"));
                var keyWindow = app.PerformSelector(new Selector("keyWindow"));
                var windows = NSArray.ArrayFromHandle<NSObject>(app.PerformSelector(new Selector("windows")).Handle);
                // With no key window the app is not focused: the window with the fixed hub title
                // is looked up, brought to the front if minimised, and the app is activated; with
                // a key window the MAUI window is closed instead.
                if (keyWindow == null)
                {
                    if (windows.Length > 0)
                    {
                        NSObject hubWindow = null;
                        foreach (var window in windows)
                        {
                            var title = Runtime.GetNSObject<NSString>(window.PerformSelector(new Selector("title")).Handle);
                            if (title.ToString() == "BrivaVo Connect Hub")
                            {
                                hubWindow = window;
                                break;
                            }
                        }

                        if (hubWindow is not null)
                        {
                            // isMiniaturized is read through key-value coding and arrives as an
                            // NSNumber.
                            var isMiniaturized = hubWindow.ValueForKey(new NSString("isMiniaturized")) as NSNumber;
                            if (isMiniaturized is not null && isMiniaturized.BoolValue) { hubWindow.PerformSelector(new Selector("orderFront:")); }
                        }
                    }
                    void_objc_msgSend_bool(app.Handle, global::ObjCRuntime.Selector.GetHandle("activateIgnoringOtherApps:"), true);
                }
                else
                {
                    Application.Current.CloseWindow(mauiWindow);
                }
            }
            else
            {
                Application.Current.OpenWindow(mainWindow);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// app exit
    /// </summary>
    [Export("AppExit:")]
    private void AppExit(NSObject sender)
    {
        // Quit asks MAUI to shut down, then Environment.Exit ends the process with code 0 whatever
        // Quit did.
        Microsoft.Maui.Controls.Application.Current?.Quit();
        Environment.Exit(0);
    }
}
