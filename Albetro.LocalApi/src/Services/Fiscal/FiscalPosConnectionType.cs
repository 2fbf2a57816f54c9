namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// How the fiscal POS device is reached: over TCP on the LAN, or over a serial/USB line.
/// </summary>
public enum FiscalPosConnectionType
{
    Ethernet,
    Serial
}
