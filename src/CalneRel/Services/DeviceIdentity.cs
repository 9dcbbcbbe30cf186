/*
 * Holds four device identifier strings, each defaulting to empty rather than null until set.
 */
using System.Security.Cryptography;

namespace CalneRel.Services;

public class DeviceIdentity
{
    public string Uuid { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string Fingerprint { get; set; } = "";
}
