using System.Runtime.Versioning;
using Android.Content;
using Android.Hardware.Usb;

namespace ZentaVia.Services;

/// <summary>
/// Completes the permission request with the user's answer when Android broadcasts it for this
/// action, then stops listening.
/// </summary>
[SupportedOSPlatform("android23.0")]
public sealed class UsbPermissionBroadcastReceiver(TaskCompletionSource<bool> completionSource, string action) : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (intent?.Action != action)
        {
            return;
        }

        context?.UnregisterReceiver(this);
        completionSource.TrySetResult(intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false));
    }
}
