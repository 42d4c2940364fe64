using CalleLix.Application;

namespace CalleLix.Hardware.Fiscal;

/// <summary>Hugin REST adaptörünün bağlantı ayarları; <see cref="From"/> ile PosSettings'in Fiscal* alanlarından gelir.</summary>
public sealed record HuginOptions
{
    public string Host { get; init; } = "";
    public int Port { get; init; } = 4443;
    /// <summary>false = TEST modu (laboratuvar sertifikası kabul edilir).</summary>
    public bool IsProduction { get; init; }
    public string SerialNo { get; init; } = "";
    public string SoftwareId { get; init; } = "";
    /// <summary>
    /// There is no setting for it, so the computer's name identifies the calling machine.
    /// </summary>
    public string HardwareId { get; init; } = Environment.MachineName;
    public string Model { get; init; } = "";
    /// <summary>Durum, belge açma, iptal gibi kısa çağrılar.</summary>
    public TimeSpan ShortTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Belge kapatma: kart ödemesi bu çağrının içinde müşteriden alınır.</summary>
    public TimeSpan PaymentTimeout { get; init; } = TimeSpan.FromMinutes(3);

    public static HuginOptions From(PosSettings s) => new()
    {
        Host = s.FiscalHost,
        Port = s.FiscalPort,
        IsProduction = s.FiscalProduction,
        SerialNo = s.FiscalSerial,
        SoftwareId = s.FiscalSoftwareId,
        Model = s.FiscalModel,
    };
}
