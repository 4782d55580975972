/*
 * Switches the app between a regular, Dock-visible app and an accessory app by sending Objective-C
 * messages through the runtime library. SetVisible gets NSApplication's shared instance, then
 * sends setActivationPolicy: with 0 or 1.
 */
using System.Runtime.InteropServices;

namespace JallaRel.Services;

/// <summary>
/// Shows or hides the app's Dock icon on macOS through NSApplication's activation policy; does
/// nothing elsewhere.
/// </summary>
public static class MacDockIcon
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const long Regular = 0;
    private const long Accessory = 1;

    public static void SetVisible(bool visible)
    {
        // Returning here means the libobjc imports are never called on other systems.
        if (!OperatingSystem.IsMacOS()) return;
        var app = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        objc_msgSend(app, sel_registerName("setActivationPolicy:"), visible ? Regular : Accessory);
    }

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC)]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// This overload passes the policy as a 64-bit integer; its result is ignored.
    /// </summary>
    [DllImport(ObjC)]
    private static extern bool objc_msgSend(IntPtr receiver, IntPtr selector, long argument);
}
