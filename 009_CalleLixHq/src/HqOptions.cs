using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Hq;
using CalleLix.Infrastructure.Licensing;
using System.Text.Json;

namespace CalleLix.Hq;

/// <summary>Genel merkez sunucusu ayarları.</summary>
public sealed class HqOptions
{
    public required string DataDir { get; init; }
    /// <summary>
    /// This is the same default as the --port fallback in Program, which always sets the port
    /// explicitly.
    /// </summary>
    public int Port { get; init; } = 7470;
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromMinutes(60);
    /// <summary>TLS sertifikası; verilmezse geliştirici sertifikası (varsa).</summary>
    public X509Certificate2? Certificate { get; init; }
    /// <summary>Konsol çıktısı olmadan (Windows Hizmeti altında).</summary>
    public bool Quiet { get; init; }
    /// <summary>Lisansın "yeni şube" hakkını verir; null ⇒ lisans yok sayılır (fail-safe).</summary>
    public Func<Task<HqAllowance>>? Allowance { get; init; }
}
