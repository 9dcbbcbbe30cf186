using CalneRel.Services.Interfaces;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Services;

/// <summary>
/// Implementación de <see cref="IDeviceIdentityService"/>. UUID guardado en
/// SecureStorage (cifrado DPAPI/Keychain/Keystore). MAC dura: NetworkInterface
/// activa, priorizando ethernet. Serial: MachineGuid (registro de Windows) o,
/// en su defecto, el nombre de la máquina. Fingerprint = SHA256(uuid|mac|serial).
/// </summary>
public class DeviceIdentityService : IDeviceIdentityService
{
    // Preferencia legacy (solo para migrar): en Prefs puede haber un UUID antiguo.
    // En SecureStorage se guarda bajo una key propia.
    private const string PrefUuid = "telrador.device.uuid";
    /// <summary>
    /// The ".v1" key is separate from the legacy preference key, so an ID found under it is never
    /// re-read from preferences.
    /// </summary>
    private const string SecureUuidKey = "telrador.device.uuid.v1";

    private readonly IPreferencesService _preferences;
    private readonly ISecureKeyStore _secureKeyStore;
    private DeviceIdentity? _cached;

    public DeviceIdentityService(IPreferencesService preferences, ISecureKeyStore secureKeyStore)
    {
        _preferences = preferences;
        _secureKeyStore = secureKeyStore;
    }

    /// <summary>
    /// Lee el UUID desde SecureStorage. Si no existe (primera vez o migración
    /// desde Preferences), guarda uno en SecureStorage y devuelve ese valor.
    /// </summary>
    public async Task<DeviceIdentity> GetAsync()
    {
        // Once built, the identity is reused for the life of this instance, so later network or
        // hostname changes do not alter it. Concurrent first calls can each build one, and the
        // last to finish is cached.
        if (_cached is not null)
            return _cached;

        // 1. Intentar leer desde SecureStorage
        string uuid = await GetOrMigrateUuidAsync();

        string mac = GetFirstPhysicalMac();
        string serial = await GetMachineSerialAsync();
        string fingerprint = ComputeFingerprint(uuid, mac, serial);

        _cached = new DeviceIdentity
        {
            Uuid = uuid,
            MacAddress = mac,
            SerialNumber = serial,
            Fingerprint = fingerprint
        };

        return _cached;
    }

    /// <summary>
    /// Obtiene el UUID desde SecureStorage. Si no existe, migra el UUID legacy
    /// de Preferences (que podía ser editado por el usuario) o crea uno nuevo.
    /// </summary>
    private async Task<string> GetOrMigrateUuidAsync()
    {
        // 1. Intentar leer desde SecureStorage (valor confiable)
        try
        {
            string? secure = await _secureKeyStore.GetAsync(SecureUuidKey);
            if (!string.IsNullOrEmpty(secure))
                return secure;
        }
        catch
        {
            // SecureStorage no disponible o error — continuar con fallback
        }

        // 2. Migración: intentar leer el UUID legacy de Preferences (solo para
        //    compatibilidad hacia atrás — si ya hay un UUID antiguo guardado,
        //    se migra a SecureStorage y se mantiene el mismo valor para no
        //    invalidar el fingerprint del dispositivo ya registrado).
        string? legacyUuid = null;
        try
        {
            // An empty result is treated the same as a missing one, so a blank legacy value leads
            // to a fresh GUID.
            legacyUuid = await _preferences.GetAsync(PrefUuid, string.Empty);
        }
        catch
        {
            // Preferences no disponible
        }

        // 3. Si no hay UUID legacy, generar uno nuevo
        string uuid = string.IsNullOrEmpty(legacyUuid)
            ? Guid.NewGuid().ToString()
            : legacyUuid;

        // 4. Guardar en SecureStorage (el valor confiable)
        try
        {
            // If this write fails, the ID is kept only in memory, and the next process may
            // generate a different one when there is no legacy value to fall back on.
            await _secureKeyStore.SetAsync(SecureUuidKey, uuid);
        }
        catch
        {
            // Si falla SecureStorage, al menos devolvemos el UUID en memoria
        }

        return uuid;
    }

    private static string GetFirstPhysicalMac()
    {
        try
        {
            // Priorizar ethernet activo y excluir loopback/tunnel
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                           n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .FirstOrDefault();

            if (nic is not null)
            {
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                // Only 6-byte addresses are formatted, for example "00:1A:2B:3C:4D:5E". Other
                // lengths yield an empty MAC rather than a different format.
                if (bytes.Length == 6)
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));
            }
        }
        catch
        {
            // Silenciar
        }
        return string.Empty;
    }

    private static Task<string> GetMachineSerialAsync()
    {
        string serial = string.Empty;
        try
        {
            // Windows: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (GUID estable del equipo).
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value gives an empty string, which is then replaced by
            // the machine name below.
            serial = key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            // No-Windows o sin permisos: fallback al nombre de la máquina.
            serial = FallbackSerial();
        }

        if (string.IsNullOrEmpty(serial))
            serial = FallbackSerial();

        // The work is synchronous. The task only fits the async call site.
        return Task.FromResult(serial);
    }

    private static string FallbackSerial()
    {
        // En móvil MAUI no expone serial estándar sin plugin; usamos el nombre de la
        // máquina como último recurso (suficiente para identificación cliente-side;
        // la identidad real del device está atada al UUID en SecureStorage).
        try
        {
            return Environment.MachineName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The "|" separator keeps fields apart, so uuid "a" with mac "bc" hashes differently from uuid
    /// "ab" with mac "c". An empty mac or serial still leaves its separator in place.
    /// </summary>
    private static string ComputeFingerprint(string uuid, string mac, string serial)
    {
        var input = $"{uuid}|{mac}|{serial}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA-256 gives 32 bytes, so the fingerprint is always 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }
}
