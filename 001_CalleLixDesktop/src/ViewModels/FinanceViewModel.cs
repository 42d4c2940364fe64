/*
 * Drives the finance screen: it records customer collections and supplier payments against an
 * account, optionally allocating them to that account's open documents, and it manages bank
 * accounts and their manual movements. LoadAsync refills the account, recent-entry and bank lists.
 * Property-change hooks reload the selected account's balance and open documents, or the selected
 * bank's statement. Two version counters discard results from loads that a newer selection has
 * overtaken. Every write goes through the injected services with Session; a PosException only sets
 * an error status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Infrastructure.Reporting;
using System.Collections.ObjectModel;
using BankTxKind = CalleLix.Domain.BankTxType;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Finans: Tahsilat & Ödeme (belge, fatura, çek, kredi kartı dağıtımı), bankalar.</summary>
public sealed partial class FinanceViewModel(IFinanceService finance, IAccountService accounts,
        IDialogs dialogs, ISettingsService settings) : ObservableObject
{
    /// <summary>
    /// Required by every write: RecordAsync and SaveBankAsync return silently while it is null, and
    /// ReverseAsync and BankTxAsync show an error.
    /// </summary>
    public SessionUser? Session { get; set; }
    public ObservableCollection<AccountRow> AccountOptions { get; } = [];
    public ObservableCollection<AllocRow> OpenDocs { get; } = [];
    public ObservableCollection<FinanceRow> Entries { get; } = [];
    public ObservableCollection<BankAccountRow> Banks { get; } = [];
    public ObservableCollection<BankTxRow> BankRows { get; } = [];
    public ObservableCollection<LedgerRow> LedgerRows { get; } = [];

    /// <summary>
    /// Index 0 means a collection matched to Sale documents, and index 1 a payment matched to
    /// Purchase documents; KindIndex holds this index.
    /// </summary>
    public static Option<int>[] Kinds { get; } =
        [new(0, "Müşteriden tahsilat"), new(1, "Tedarikçiye ödeme")];
    public static Option<int>[] BankTypes { get; } =
    [
        new(0, "Banka masrafı (çıkış)"), new(1, "Kasadan bankaya yatırma"),
        new(2, "Bankadan kasaya çekme"), new(3, "Diğer (+ giriş / − çıkış)"),
    ];
    [ObservableProperty] private int kindIndex;
    [ObservableProperty] private Guid? accountId;
    /// <summary>
    /// Zero-based channel index: RecordAsync sends Channel + 1 as FinanceChannel, and IsBank treats
    /// index 2 as the bank channel.
    /// </summary>
    [ObservableProperty] private int channel;
    [ObservableProperty] private Guid? bankId;
    [ObservableProperty] private string amountText = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private string balanceText = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private FinanceRow? selectedEntry;
    [ObservableProperty] private BankAccountRow? selectedBank;
    [ObservableProperty] private string newBankName = "";
    [ObservableProperty] private string newBankAccount = "";
    [ObservableProperty] private string newBankIban = "";
    [ObservableProperty] private string newBankOpening = "0";
    [ObservableProperty] private int bankTxType;
    [ObservableProperty] private string bankTxAmount = "";
    [ObservableProperty] private string bankTxDesc = "";
    [ObservableProperty] private string ledgerInfo = "";

    /// <summary>
    /// Passed with each FinanceInput and replaced only after a successful record, so a retry after
    /// a failure sends the same id again.
    /// </summary>
    private Guid _request = Guid.NewGuid();
    /// <summary>
    /// Incremented at the start of each account or bank load; after awaiting, a load whose number
    /// is no longer current drops its results.
    /// </summary>
    private int _loadVer;
    private int _bankVer;
    public bool IsBank => Channel == 2;

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }
    /// <summary>
    /// Unparsable text becomes 0, so callers must reject non-positive amounts themselves, as
    /// RecordAsync does.
    /// </summary>
    private static decimal D(string s) => Fmt.TryDec(s, out var d) ? d : 0m;

    public async Task LoadAsync()
    {
        // Selections are captured before the lists are cleared and restored afterwards, so a
        // refresh keeps the user's current account and bank.
        var keepAcc = AccountId;
        var keepBank = BankId;
        AccountOptions.Clear();
        foreach (var a in await accounts.ListAsync())
            AccountOptions.Add(a);
        Entries.Clear();
        // Entries cover the last 60 days up to one day ahead, in UTC.
        foreach (var e in await finance.ListAsync(DateTime.UtcNow.AddDays(-60), DateTime.UtcNow.AddDays(1), null))
            Entries.Add(e);
        Banks.Clear();
        foreach (var b in await finance.BankAccountsAsync(true))
            Banks.Add(b);
        // Assigned only when it changed, so a refresh does not start another LoadAccountAsync for
        // the same account.
        if (AccountId != keepAcc)
            AccountId = keepAcc;
        BankId = keepBank;
    }

    /// <summary>
    /// A kind change must reload too, because the open-document filter depends on KindIndex.
    /// </summary>
    partial void OnKindIndexChanged(int value) => LoadAccountAsync();
    partial void OnAccountIdChanged(Guid? value) => LoadAccountAsync();

    /// <summary>İşlem türüne göre açık belgeler + cari bakiye (yarış korumalı).</summary>
    private async Task LoadAccountAsync()
    {
        var ver = ++_loadVer;
        if (AccountId is not { } id)
        {
            OpenDocs.Clear();
            LedgerRows.Clear();
            LedgerInfo = "";
            BalanceText = "";
            return;
        }
        var bal = await accounts.BalanceAsync(id);
        var docs = await finance.OpenDocumentsAsync(id);
        if (ver != _loadVer) return; // daha yeni seçim geldi — eskisi ezmesin
        OpenDocs.Clear();
        LedgerRows.Clear();
        LedgerInfo = "";
        // A positive balance means the account owes us. For example, -150 shows "Biz cariye"
        // followed by Fmt.M(150).
        BalanceText = bal > 0
            ? $"Cari bize {Fmt.M(bal)} borçlu"
            : bal < 0 ? $"Biz cariye {Fmt.M(-bal)} borçluyuz" : "Bakiye sıfır";
        // A collection lists only Sale documents, and a payment only Purchase documents.
        var tahsilat = KindIndex == 0;
        foreach (var d in docs)
            if (tahsilat ? d.Kind is TradeDocKind.Sale
                         : d.Kind is TradeDocKind.Purchase)
                OpenDocs.Add(new AllocRow(d));
    }

    [RelayCommand]
    private void AutoAllocate()
    {
        // Spreads the entered amount over open documents, earliest due date first, using the
        // document date when there is no due date. With 800 over open amounts of 300 and 400, they
        // get 300 and 400, and the remaining 100 is reported as an advance. With 500, they get 300
        // and 200.
        var rem = D(AmountText);
        foreach (var a in OpenDocs.OrderBy(r => r.Row.DueDate ?? r.Row.DocDate))
        {
            var x = Math.Min(rem, a.Row.Open);
            // Documents left with nothing get empty text, which clears any earlier allocation.
            a.AllocText = x > 0 ? x.ToString("0.00", Fmt.Tr) : "";
            rem -= x;
        }
        Say(rem > 0 ? $"Belgelere dağıtıldı; {Fmt.M(rem)} cari bakiyeye (avans) işlenecek." : "Belgelere dağıtıldı.");
    }

    [RelayCommand]
    private async Task RecordAsync()
    {
        if (Session is null) return;
        if (AccountId is not { } accId) { Say("Cari seçin.", true); return; }
        var amount = D(AmountText);
        if (amount <= 0) { Say("Tutar girin.", true); return; }
        // Only rows whose allocation text parses to a positive value are sent.
        var allocs = OpenDocs.Where(r => D(r.AllocText) > 0)
            .Select(r => new AllocationInput(r.Row.Id, D(r.AllocText))).ToList();
        var kind = KindIndex == 0 ? FinanceKind.Collection : FinanceKind.Payment;
        try
        {
            var entry = await finance.RecordAsync(new FinanceInput(kind, accId,
                (FinanceChannel)(Channel + 1), amount, null, Description, allocs, BankId, _request), Session);
            _request = Guid.NewGuid();
            AmountText = "";
            Description = "";
            // The lists are reloaded first, then the account's balance and remaining open
            // documents, so both reflect the new entry.
            await LoadAsync();
            await LoadAccountAsync();
            SoundService.Instance.Play(SoundEvent.PaymentDone);
            Say($"{entry.No} kaydedildi: {Fmt.M(entry.Amount)}" + (allocs.Count > 0 ? $", {allocs.Count} belgeye dağıtıldı." : "."));
        }
        catch (PosException ex)
        {
            Say(ex.Message, true);
            SoundService.Instance.Play(SoundEvent.PaymentFailed);
        }
    }
    [RelayCommand]

    private async Task ReverseAsync()
    {
        // Only an entry that is not already reversed can be reversed.
        if (Session is null || SelectedEntry is not { Reversed: false } e)
        { Say("Ters kaydedilecek (iptal edilmemiş) bir kayıt seçin.", true); return; }
        var reason = dialogs.Prompt($"{e.No} ters kayıt", "Kayıt silinmez; karşı kayıt yazılır (kasa/banka dahil). Neden:");
        // An empty or cancelled reason stops the reversal before the service is called.
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            await finance.ReverseAsync(e.Id, reason, Session);
            await LoadAsync();
            await LoadAccountAsync();
            Say($"{e.No} ters kaydedildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    /// <summary>Cari ekstre — satırlar + açılış-kapanış (toplamlarla tutarlı).</summary>
    [RelayCommand]
    private async Task LedgerAsync()
    {
        if (AccountId is not { } accId) { Say("Ekstre için cari seçin.", true); return; }
        // The on-screen statement covers the last two years up to one day ahead.
        var l = await finance.LedgerAsync(accId, DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddDays(1));
        LedgerRows.Clear();
        // The rows are reversed so the newest appears first.
        foreach (var r in l.Rows.AsEnumerable().Reverse())
            LedgerRows.Add(r); // yeniden eskiye
        // A zero closing balance is labelled as the account owing, because the test is >= 0.
        LedgerInfo = $"{l.Account.Name} · açılış {Fmt.M(l.Opening)} · kapanış {Fmt.M(l.Closing)} ({(l.Closing >= 0 ? "cari borçlu" : "biz borçluyuz")})"
            + (l.OverdueTotal > 0 ? $" · vadesi geçen {Fmt.M(l.OverdueTotal)}" : "");
    }

    /// <summary>Ekstreyi dosyaya kaydet (PDF/Excel) — satırlar + kapanış özeti.</summary>
    [RelayCommand]
    private async Task ExportLedgerAsync(string? ext)
    {
        if (AccountId is not { } accId) { Say("Ekstre için cari seçin.", true); return; }
        var l = await finance.LedgerAsync(accId);
        var summary = $"Kapanış bakiyesi {Fmt.M(l.Closing)} (pozitif: cari borçlu, negatif: işletme borçlu)"
                      + (l.OverdueTotal > 0 ? $" · vadesi geçen {Fmt.M(l.OverdueTotal)}" : "");
        // The indexes 5, 6 and 7 refer to the Borç, Alacak and Bakiye columns.
        var t = new ReportTable($"Cari ekstre — {l.Account.Name}",
            ["Tarih", "Tür", "Belge", "Açıklama", "Vade", "Borç", "Alacak", "Bakiye"],
            [.. l.Rows.Select(r => new[]
            {
                r.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                r.Type + (r.Reversed ? " (ters kaydedildi)" : ""),
                r.DocumentNo, r.Description,
                r.DueDate?.ToLocalTime().ToString("dd.MM.yyyy") + (r.Overdue ? " GECİKMİŞ" : ""),
                r.Debit == 0 ? "" : Fmt.M(r.Debit),
                r.Credit == 0 ? "" : Fmt.M(r.Credit),
                Fmt.M(r.Balance),
            })], summary, [5, 6, 7]);
        // A null extension defaults to PDF; any value other than "pdf" gets the Excel filter.
        ext ??= "pdf";
        var path = dialogs.SaveFile($"ekstre-{l.Account.Code}-{DateTime.Now:yyyyMMdd}.{ext}",
            ext == "pdf" ? "PDF|*.pdf" : "Excel çalışma kitabı|*.xlsx");
        // Cancelling the save dialog returns null and ends the command without a status message.
        if (path is null) return;
        // Any exception from the export is caught here, not just PosException, and shown as a save
        // failure.
        try { TableExporter.Save(t, path, (await settings.GetAsync()).BusinessName); Say($"Ekstre kaydedildi: {path}"); }
        catch (Exception ex) { Say($"Kaydedilemedi: {ex.Message}", true); }
    }

    // ------------------------------------------------------------ bankalar --

    partial void OnSelectedBankChanged(BankAccountRow? value) => LoadBankAsync();
    /// <summary>
    /// IsBank is computed from Channel, so the view must be notified of it by hand.
    /// </summary>
    partial void OnChannelChanged(int value) => OnPropertyChanged(nameof(IsBank));

    private async Task LoadBankAsync()
    {
        // Rows are cleared at once, so a deselected bank shows an empty statement.
        var ver = ++_bankVer;
        BankRows.Clear();
        if (SelectedBank is { } b)
        {
            var rows = await finance.BankStatementAsync(b.Id);
            if (ver != _bankVer) return;
            foreach (var r in rows.AsEnumerable().Reverse())
                BankRows.Add(r); // yeniden eskiye
        }
    }

    [RelayCommand]
    private async Task SaveBankAsync()
    {
        if (Session is null) return;
        try
        {
            await finance.SaveBankAccountAsync(new BankAccount
            {
                Name = NewBankAccount, BankName = NewBankName, Iban = NewBankIban,
                OpeningBalance = D(NewBankOpening),
            }, Session);
            // Each of the three fields takes the empty string from the chained assignment.
            NewBankAccount = NewBankIban = NewBankName = "";
            NewBankOpening = "0";
            await LoadAsync();
            Say("Banka hesabı eklendi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task BankTxAsync()
    {
        if (Session is null || SelectedBank is not { } b) { Say("Banka hesabı seçin.", true); return; }
        // The cases follow the order of BankTypes, and every index above 2 maps to Other.
        var type = BankTxType switch
        {
            0 => BankTxKind.Fee,
            1 => BankTxKind.TransferFromCash,
            2 => BankTxKind.TransferToCash,
            _ => BankTxKind.Other,
        };
        try
        {
            // An unparsable amount reaches the service as 0.
            await finance.BankManualAsync(b.Id, type, D(BankTxAmount), BankTxDesc, Session);
            BankTxAmount = BankTxDesc = "";
            await LoadAsync();
            // The bank is selected again from the reloaded list. When the fresh row differs from
            // the old one, OnSelectedBankChanged reloads the statement.
            SelectedBank = Banks.FirstOrDefault(x => x.Id == b.Id); // işlem sonrası bakiye
            Say("Banka hareketi kaydedildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
