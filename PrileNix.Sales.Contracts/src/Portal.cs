using System;
using System.Collections.Generic;

namespace PrileNix.Sales.Contracts;

/// <summary>Müşterinin portal hesabı — şifre değişikliği ve iki faktör ekranları için.</summary>
public sealed record PortalProfileDto(string CustomerName, string Email)
{
    /// <summary>Hesapta iki faktör açık mı, hangi yöntemle.</summary>
    public PortalTwoFactor TwoFactor { get; init; }

    /// <summary>Kullanılmamış kurtarma kodu sayısı.</summary>
    public int RecoveryCodesLeft { get; init; }

    /// <summary>SMS ile girişin numarası (<c>5xx***1234</c>) — yoksa boş.</summary>
    public string? PhoneHint { get; init; }
}

/// <summary>Portal girişi — e-posta + şifre; hesapta iki faktör varsa oturum vermek yerine bir sınama döner.</summary>
public sealed class PortalLoginRequest
{
    /// <summary>
    /// Defaults to empty, not null, so a request without Email or Password still binds. Checks must
    /// test for empty strings rather than null.
    /// </summary>
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>"tr"/"en" — iki faktör SMS'i bu dilde yollanır.</summary>
    public string? Language { get; set; }
}

/// <summary>Şifreyle girişten sonra gerekeni.</summary>
public sealed record PortalChallengeDto(string Challenge, PortalTwoFactor Method)
{
    /// <summary>SMS ise hesabın telefonu (gizlenmiş) — kod ekranı nereye yollandığını söylesin diye.</summary>
    public string? PhoneHint { get; init; }
}

/// <summary>İkinci adımın yanıtı — TOTP ⇒ authenticator kodu; SMS ⇒ kendine yollanan kod; kurtarma ⇒ tek kullanımlık kod.</summary>
public sealed class PortalVerifyRequest
{
    /// <summary>
    /// Carries the Challenge returned by the password step. Code is read according to that
    /// challenge's Method.
    /// </summary>
    public string Challenge { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>Giriş yapılmadan hesap kurma/sıfırlama önizlemesi için.</summary>
public sealed class PortalSetupStartRequest
{
    /// <summary>
    /// The same Token is used by PortalSetupSmsRequest and PortalSetupRequest, and these calls need
    /// no sign-in.
    /// </summary>
    public string Token { get; set; } = "";
}

/// <summary>2FA'ya giriş sırasında yeni eşleme için gerekenler — daveti açan kişinin kim olduğu, QR'ı çizmek için anahtar.</summary>
public sealed record PortalSetupDto(string Email, string CustomerName, bool IsReset,
    PortalTwoFactor CurrentMethod, string TotpKey, string TotpUri)
{
    /// <summary>SMS ile eşleme sunulabiliyor mu.</summary>
    public bool SmsAvailable { get; init; }

    /// <summary>SMS ile eşleme ekranı numarayı göstersin diye — hesabın telefonu (gizlenmiş).</summary>
    public string? PhoneHint { get; init; }
}

/// <summary>Eşlemede SMS seçilirse önce yollanacak — hangi numaraya, hangi dille.</summary>
public sealed class PortalSetupSmsRequest
{
    public string Token { get; set; } = "";
    public string? Phone { get; set; }
    public string? Language { get; set; }
}

/// <summary>
/// Carries only the masked number, not the Phone sent in PortalSetupSmsRequest.
/// </summary>
public sealed record PortalSetupSmsDto(string PhoneHint);

/// <summary>Yeni iki faktör yöntemine geçiş.</summary>
public sealed class PortalSetupRequest
{
    public string Token { get; set; } = "";
    /// <summary>
    /// An omitted Method binds as Totp.
    /// </summary>
    public PortalTwoFactor Method { get; set; } = PortalTwoFactor.Totp;

    public string? CurrentCode { get; set; }

    public string Password { get; set; } = "";

    public string? Code { get; set; }
}

/// <summary>
/// Setup ends with a session, so no separate sign-in follows. RecoveryCodes are the one-time codes
/// accepted by the recovery path of PortalVerifyRequest.
/// </summary>
public sealed record PortalSetupResultDto(PortalSessionDto Session, IReadOnlyList<string> RecoveryCodes);

/// <summary>Portalda görünecek tek bir belge satırı.</summary>
public sealed record PortalDocumentDto(
    Guid Id,
    string Number,
    SalesDocumentType Type,
    DateTimeOffset IssuedAt,
    decimal GrossTotal,
    string SourceNumber);
