/*
 * Builds a modal dialog for a credit sale to one account, with an optional deposit paid in cash or
 * by external card. Whatever the deposit does not cover is added to the account's debt. Local
 * functions share the deposit box, the chosen method and the summary texts. Recalc previews the
 * new debt and the credit-limit warning on every keystroke. The confirm handler repeats the checks
 * before it sets Result and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;
using Fmt = CalleLix.Desktop.ViewModels.Fmt;

namespace CalleLix.Desktop.Views;

/// <summary>Veresiye satış: isteğe bağlı peşinat. Peşinat boşsa
/// tutarın tamamı borca yazılır.</summary>
public sealed class CreditSaleWindow : Window
{
    /// <summary>
    /// Set only in the confirm handler, just before DialogResult becomes true; null after cancel.
    /// </summary>
    public CreditSaleAnswer? Result { get; private set; }

    public CreditSaleWindow(AccountRow c, decimal total)
    {
        Ui.Base(this, "Veresiye satış", 460);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text("Veresiye satış", 19, true));
        panel.Children.Add(Ui.Text($"{c.Name} · satış tutarı {Fmt.M(total)}", 14, false, "InkSoft"));
        // A negative balance is shown as 0 here, but Recalc still adds the unclamped Balance.
        panel.Children.Add(Ui.Text($"Mevcut borç: {Fmt.M(Math.Max(0, c.Balance))}" +
            (c.HasCreditLimit ? $" · borç limiti {Fmt.M(c.CreditLimit)}" : ""), 13, false, "InkSoft"));

        // Peşinat (opsiyonel): peşinatsız satışta bu alanı boş bırakın
        var box = Pad.Amount(panel, "Peşinat (₺) — peşinatsız için boş bırakın");
        AutomationProperties.SetName(box, "Peşinat tutarı");
        PaymentMethod method = PaymentMethod.Cash;
        var methods = new UniformGrid { Rows = 1, Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new List<(PaymentMethod M, Button B)>();
        // Records the method and restyles the buttons so only the chosen one uses the solid Btn
        // style.
        void Select(PaymentMethod m)
        {
            method = m;
            foreach (var (mm, b) in buttons) b.Style = Ui.Res<Style>(mm == m ? "Btn" : "GhostBtn");
        }
        foreach (var (m, label) in new[] { (PaymentMethod.Cash, "Peşinat nakit"), (PaymentMethod.CardExternalManual, "Peşinat kart (harici)") })
        {
            var b = new Button { Content = label, Focusable = false, Margin = new Thickness(0, 0, 6, 0), MinHeight = 44 };
            b.Click += (_, _) => Select(m);
            buttons.Add((m, b)); methods.Children.Add(b);
        }
        panel.Children.Add(methods);
        // Called after the buttons exist so the Cash default starts highlighted.
        Select(method);
        panel.Children.Add(Pad.Numeric(box, true));

        var summary = Ui.Text("", 15, true);
        summary.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(summary);
        var warn = Ui.Text("", 12.5, true, "Amber");
        panel.Children.Add(warn);
        var err = Ui.Text("", 13, true, "Danger");
        err.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(err);

        void Recalc()
        {
            err.Text = "";
            decimal dv = ParseOrZero();
            // Rejects unparseable input (-1) and deposits covering the whole total; with total 0
            // even an empty box gives 0 >= 0 and shows the generic message.
            if (dv < 0 || dv >= total)
            {
                summary.Text = dv >= total && total > 0 ? "Peşinat satış tutarından küçük olmalı (tamamı ödenecekse nakit/kart ile satın)."
                    : "Geçerli bir tutar girin.";
                warn.Text = ""; return;
            }
            // E.g. total 100, deposit 30, balance 40: debt 70, new balance 110, and a limit of 100
            // triggers the warning.
            decimal debt = total - dv;
            decimal newBal = c.Balance + debt;
            summary.Text = $"Borca yazılacak: {Fmt.M(debt)} · satış sonrası borç: {Fmt.M(newBal)}";
            warn.Text = c.HasCreditLimit && newBal > c.CreditLimit ? $"Borç limiti {Fmt.M(c.CreditLimit)} aşılıyor; satış reddedilebilir." : "";
        }

        decimal ParseOrZero()
        {
            // Empty means no deposit, so the whole total goes to debt; -1 marks text Fmt.TryDec
            // cannot parse.
            if (box.Text.Trim().Length == 0) return 0;
            return Fmt.TryDec(box.Text, out var cv) ? Money.Round(cv) : -1;
        }
        box.TextChanged += (_, _) => Recalc();
        // The preview does not block confirmation, so the same bounds are checked again here.
        Form.Buttons(panel, "Veresiye satışı onayla").Item2.Click += (_, _) =>
        {
            decimal depositValue = ParseOrZero();
            if (depositValue < 0) { err.Text = "Geçerli bir peşinat tutarı girin."; return; }
            if (depositValue >= total) { err.Text = "Peşinat satış tutarından küçük olmalı."; return; }
            Result = new CreditSaleAnswer(depositValue, method);
            DialogResult = true;
        };
        Content = panel;
        // Runs once so the summary shows the no-deposit case before any typing.
        Recalc();

        Loaded += (_, _) => box.Focus();
    }
}
