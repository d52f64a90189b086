using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

public static class Backends
{
    /// <summary>
    /// Chosen when created. Changing Demo.Active later leaves existing instances as they are.
    /// </summary>
    public static IBackend Create() => Demo.Active ? new DemoBackend() : new WindowsBackend();
    public static ISystemActions CreateActions() => Demo.Active ? new DemoActions() : new WindowsActions();
}
