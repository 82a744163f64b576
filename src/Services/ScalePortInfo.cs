namespace ZentaVia.Services;

/// <summary>
/// A USB device that may be the scale, as the Android scale service lists it.
/// </summary>
public sealed record ScalePortInfo(string PortName, string Caption, (int VendorId, int ProductId) UsbIds);
