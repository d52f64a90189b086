using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Crumbs.Platform;

/// <summary>Invokes a command when a registry key changes, issuing a fresh <c>RegNotifyChangeKeyValue</c> on every change so nothing enumerates the tree until then.</summary>
public sealed class KeyWatch : IDisposable
{
	[System.Runtime.InteropServices.DllImport("advapi32.dll")]
	static extern int RegNotifyChangeKeyValue(SafeRegistryHandle key, bool watchSubtree, uint filter, SafeWaitHandle evt, bool asynchronous);

	const uint ChangeLastSet = 0x4;

	readonly RegistryKey key;
	readonly AutoResetEvent signal = new(false);
	readonly RegisteredWaitHandle wait;
	volatile bool disposed;

	public KeyWatch(RegistryKey key, Action changed, Action<Action> post)
	{
		this.key = key;
		Arm();
		wait = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) =>
		{
			post(() =>
			{
				// A posted callback can run after Dispose.
				if (disposed) return;
				// Each call reports one change only. Re-arming before changed runs means a change
				// made during the callback still sets the event.
				Arm();
				changed();
			});
		}, null, -1, false);
	}

	void Arm() => RegNotifyChangeKeyValue(key.Handle, false, ChangeLastSet, signal.SafeWaitHandle, true);

	public void Dispose()
	{
		disposed = true;
		wait.Unregister(null);
		signal.Dispose();
		key.Dispose();
	}
}
