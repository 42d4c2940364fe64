/*
 * Holds fixed support-contact strings, an online-services switch with a download page, and the
 * string kind names used for sync records.
 */
namespace CalleLix.Application;

public static class QuadanoContact
{
    public const string Company = "Quadano";
    public const string Person = "Ali Örnek";
    public const string Phone = "0500 000 00 00";
    public const string PhoneUri = "tel:+905000000000";
    public const string Email = "destek@quadano.example";
    public const string Web = "https://quadano.example";
    /// <summary>
    /// Line joins the contact details into one display string.
    /// </summary>
    public const string Line = "Quadano — Ali Örnek · 0500 000 00 00 · destek@quadano.example";
}

public static class OnlineServices
{
    /// <summary>
    /// Enabled is readonly, so it is set only during type initialization and cannot change
    /// afterwards.
    /// </summary>
    public static readonly bool Enabled;
    public const string DownloadPage = "quadano.example/indir";
}

public static class SyncKinds
{
    public const string Sale = "sale";
    public const string Refund = "refund";
    public const string Product = "product";
    public const string Transfer = "transfer";
}
