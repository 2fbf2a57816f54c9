using System.Security.Cryptography;
using System.Text;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Server'ın merkezin ters tünelini karşılayan loopback dinleyicisi ve kapı token'ı bilgileri.
/// Kapı açılamazsa liman kapalı kalır; Server yalnız kendi erişimini sürdürür.
/// </summary>
public static class RelayEndpoint
{
    /// <summary>Loopback iletim kapısının varsayılan portu (Server'da 5181=şifreli, 5180=düz, 5189=iletim).</summary>
    public const int DefaultPort = 5189;

    /// <summary>HTTP bağlamında çoğaltma isteği işaretinin anahtarı.</summary>
    private const string ReplicationItemKey = "Albetro.RelayReplication";

    /// <summary>Başlatılan iletim portu; başlatılmayan/kapalıysa 0.</summary>
    public static int Port { get; private set; }

    /// <summary>İşçinin istekle gönderdiği kapı token'ı doğru mu.</summary>
    public static bool IsGateTokenValid(string? value) =>
        !string.IsNullOrEmpty(value) && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(GateToken));

    /// <summary>Kapının çalışma anında dinlemede olup olmadığı.</summary>
    public static bool IsListening => Port > 0;

    /// <summary>
    /// Kapı yalnız Configure içinde yazılan statik durumdur.
    /// <c>Port</c> 1024'ten büyük olmalı ve düz/şifreli kapıyla çakışmamalıdır; <c>Relay:Enabled</c> kapalıysa liman açılmaz.
    /// </summary>
    public static int Configure(Microsoft.Extensions.Configuration.IConfiguration configuration, Action<string> reportProblem)
    {
        // Reset first so that a failed or disabled configure leaves the relay closed even if it
        // was open before.
        Port = 0;
        if (!configuration.GetValue("Relay:Enabled", true))
        {
            return 0;
        }
        var configured = configuration.GetValue("Relay:Port", DefaultPort);
        var plainPort = configuration.GetValue("LocalApi:HttpPort", 5180);
        var tlsPort = configuration.GetValue("Security:LocalApiTlsPort", 5181);
        // Ports at or below 1024 and above 65535 are rejected, and so is any collision with the
        // plain or TLS port. For example, a configured 5180 clashes with the default plain port.
        if (configured <= 1024 || configured > System.Net.IPEndPoint.MaxPort || configured == plainPort || configured == tlsPort)
        {
            reportProblem($"İletim kapısı ({configured}) kullanılamaz; merkez iletimi kapalı.");
            return 0;
        }

        try
        {
            // Bind test on loopback only. The probe is released at once, so the port can still be
            // taken by another process before the real listener binds.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, configured);
            probe.Start();
            probe.Stop();
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            reportProblem($"İletim kapısı ({configured}) açılamadı ({ex.SocketErrorCode}); merkez iletimi kapalı.");
            return 0;
        }

        // Port is set only after every check has passed; IsListening and IsRelayed depend on it
        // being non-zero.
        Port = configured;
        return configured;
    }

    /// <summary>İstek iletim dinleyicisine mi geldi (yerel iletim portu).</summary>
    public static bool IsRelayed(HttpContext context) => Port > 0 && context.Connection.LocalPort == Port;

    /// <summary>İstek çoğaltma olarak işaretlenmiş mi.</summary>
    public static bool IsReplication(HttpContext context) => context.Items.ContainsKey(ReplicationItemKey);

    /// <summary>
    /// The value stored does not matter; IsReplication only tests that the key is present.
    /// </summary>
    internal static void MarkReplication(HttpContext context) => context.Items[ReplicationItemKey] = true;

    /// <summary>İletim işçisiyle paylaşılan kapı token'ı: süreç başına rastgele üretilir.</summary>
    public static string GateToken { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
