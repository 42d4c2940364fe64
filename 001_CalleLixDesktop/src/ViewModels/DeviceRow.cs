namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// One row of the device panel: a device's name, state, detail and
/// verification note, with flags for a bad or a good state.
/// </summary>
public sealed record DeviceRow(string Name, string State, string Detail, string Verified, bool Bad, bool Good);
