using System.Runtime.InteropServices;
using System.Security;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Notify;

/// <summary>
/// Builds and fires Windows toasts. A toast is an XML template; its buttons carry crumbs: links that
/// the registered protocol handler dispatches.
/// </summary>
public static partial class Toasts
{
    /// <summary>
    /// Set as the process's AppUserModelID in Register.
    /// </summary>
    public const string AppId = "IxvaBex.Crumbs";

    /// <summary>
    /// Also the key name under Software\Classes, so changing it leaves the old registration behind.
    /// </summary>
    public const string Scheme = "crumbs";

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(nint classId, out nint instance);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, in Guid iid, out nint factory);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Sets the identity the process runs under and registers the crumbs: link.
    /// </summary>
    public static void Register()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppId);
        }
        catch (Exception e) when (e is COMException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Not on Windows, or a shell too old to have known.
        }
        // Runs even when the identity could not be set, since the links do not depend on it.
        RegisterLinks();
    }

    /// <summary>
    /// Points the crumbs: link at the running executable, writing it again whenever the executable it
    /// names is no longer there.
    /// </summary>
    private static void RegisterLinks()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is null || Registry.CurrentUser is null)
            {
                // Without a path there is nothing for the link to point at, and without a registry
                // (not on Windows) nowhere to write it.
                return;
            }
            using RegistryKey? current = Registry.CurrentUser.OpenSubKey(
                $@"Software\Classes\{Scheme}\shell\open\command");
            // The value is `"<exe>" "%1"`, so the executable is what has to still be there. Anything
            // missing means the protocol is dead and has to be written again.
            if (current?.GetValue(null) is string old
                && File.Exists(Crumbs.Platform.CommandLine.Split(old).file))
            {
                // An existing executable is kept even when it is not this one, so the key is not
                // rewritten on every start.
                return;
            }
            using RegistryKey schemeKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            schemeKey.SetValue(null, "URL:Crumbs");
            // The empty "URL Protocol" value is what marks this key as a link scheme for the
            // shell.
            schemeKey.SetValue("URL Protocol", "");
            using RegistryKey command = schemeKey.CreateSubKey(@"shell\open\command");
            // Quoted so paths with spaces survive. %1 carries the whole crumbs: link.
            command.SetValue(null, $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // The toast itself needs none of this.
            ErrorLog.Write(ex);
        }
    }

    /// <summary>
    /// Sends a toast for a notice. A click opens its page; the second button mutes that kind of
    /// notice. Returns false when the toast could not be sent.
    /// </summary>
    public static bool Show(NoticeKind kind, string title, string body)
    {
        Page page = Notices.Info(kind).Opens;
        // Title and body are escaped for XML. The launch link matches Open, so clicking the toast
        // itself opens the same page.
        string xml =
            $"""
            <toast launch="{Scheme}:open/{page}" activationType="protocol">
              <visual><binding template="ToastGeneric"><text>{Esc(title)}</text><text>{Esc(body)}</text></binding></visual>
              <actions>
                <action content="Open" arguments="{Scheme}:open/{page}" activationType="protocol" />
                <action content="Don't show this again" arguments="{Scheme}:mute/{kind}" activationType="protocol" />
              </actions>
            </toast>
            """;
        try
        {
            Send(xml);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // The toast is best-effort.
            ErrorLog.Write(ex);
            return false;
        }
    }

    /// <summary>
    /// Escape can return null. Empty text keeps the template well formed.
    /// </summary>
    private static string Esc(string s) => SecurityElement.Escape(s) ?? "";

    // WinRT is called by hand through these interface ids.

    private static readonly Guid IXmlDocumentIO = new("6CD0E74E-EE65-4489-9EBF-CA43E87BA637");
    private static readonly Guid IXmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
    private static readonly Guid IToastNotificationFactory = new("04124B20-82C6-4229-B109-FD9ED4662B53");
    private static readonly Guid IToastNotificationManagerStatics = new("50AC103F-D235-4598-BBEF-98FE4D1A3AD4");

    /// <summary>
    /// Reads entry index of the object's vtable: the pointer at obj is the table, and each entry is
    /// pointer-sized. Index 6 on 64-bit reads offset 48.
    /// </summary>
    private static nint Slot(nint obj, int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), index * nint.Size);

    private static int QueryInterface(nint obj, Guid iid, out nint result) =>
        Marshal.QueryInterface(obj, in iid, out result);

    private static void Check(int hr)
    {
        // Only negative HRESULTs are failures. Success codes above zero pass.
        if (hr < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary>
    /// Loads the toast XML into a WinRT XmlDocument, makes a ToastNotification of it and hands it to
    /// this app's notifier. Throws when any step fails.
    /// </summary>
    private static unsafe void Send(string xml)
    {
        nint doc = 0, io = 0, content = 0, factory = 0, toast = 0, notifier = 0;
        try
        {
            using (var name = new HString("Windows.Data.Xml.Dom.XmlDocument"))
                Check(RoActivateInstance(name.Handle, out doc));
            Check(QueryInterface(doc, IXmlDocumentIO, out io));
            // IXmlDocumentIO.LoadXml is the first method after IInspectable's six.
            using (var text = new HString(xml))
                Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(io, 6))(io, text.Handle));
            Check(QueryInterface(doc, IXmlDocument, out content));
            using (var name = new HString("Windows.UI.Notifications.ToastNotification"))
                Check(RoGetActivationFactory(name.Handle, in IToastNotificationFactory, out factory));
            // IToastNotificationFactory.CreateToastNotification(IXmlDocument).
            Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(factory, 6))(factory, content, &toast));
            notifier = Notifier();
            // IToastNotifier.Show.
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(notifier, 6))(notifier, toast));
        }
        finally
        {
            foreach (var p in new[] { notifier, toast, factory, content, io, doc })
                if (p != 0) Marshal.Release(p);
        }
    }

    /// <summary>
    /// "Enabled", or why Windows won't show Crumbs' toasts, read from the notifier's Setting. The
    /// other texts are the ones the settings page explains.
    /// </summary>
    public static unsafe string Setting()
    {
        nint notifier = 0;
        try
        {
            notifier = Notifier();
            int setting;
            // IToastNotifier.get_Setting comes after Show and Hide.
            Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(notifier, 8))(notifier, &setting));
            // NotificationSetting: Enabled, DisabledForApplication, DisabledForUser,
            // DisabledByGroupPolicy, DisabledByManifest.
            return setting switch
            {
                0 => "Enabled",
                1 => "Turned off for Crumbs",
                2 => "Turned off for this user",
                3 => "Turned off by group policy",
                _ => "Turned off by the app's manifest",
            };
        }
        catch (Exception e) when (e is COMException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Not on Windows, or one without toasts.
            return "Not available on this PC";
        }
        finally
        {
            if (notifier != 0) Marshal.Release(notifier);
        }
    }

    /// <summary>The toast notifier for AppId, which the caller releases.</summary>
    private static unsafe nint Notifier()
    {
        nint statics = 0, notifier = 0;
        try
        {
            using (var name = new HString("Windows.UI.Notifications.ToastNotificationManager"))
                Check(RoGetActivationFactory(name.Handle, in IToastNotificationManagerStatics, out statics));
            // IToastNotificationManagerStatics.CreateToastNotifierWithId comes after CreateToastNotifier.
            using (var id = new HString(AppId))
                Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(statics, 7))(statics, id.Handle, &notifier));
            return notifier;
        }
        finally
        {
            if (statics != 0) Marshal.Release(statics);
        }
    }

    /// <summary>An HSTRING, disposed on the way out.</summary>
    private readonly struct HString : IDisposable
    {
        public readonly nint Handle;

        public HString(string s)
        {
            // The length is in UTF-16 units, which is what string.Length counts.
            Check(WindowsCreateString(s, s.Length, out Handle));
        }

        public void Dispose() => WindowsDeleteString(Handle);
    }
}
