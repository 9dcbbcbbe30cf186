namespace CalneRel.Services;

/// <summary>
/// A bonded Bluetooth device as exposed to the UI.
/// </summary>
public record PairedDevice(string Name, string Address);
