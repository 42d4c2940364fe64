/*
 * Shows a modal dialog when a sale hits insufficient stock, asking for an approving staff member
 * and that person's PIN or password. The caller passes the reason, an initial error text and the
 * staff list; the confirm handler checks both inputs, fills `ApproverId` and `Secret`, then sets
 * `DialogResult` to true. Escape sets it to false instead. The caller should read the two
 * properties only after a true result, because they keep their defaults otherwise.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

/// Satış sırasında stok yetersizse gösterilen yetkili-onay diyaloğu.
public sealed class StockApprovalWindow : Window
{
    /// <summary>
    /// Id of the staff member selected at confirm time; stays `Guid.Empty` unless confirmed.
    /// </summary>
    public Guid ApproverId { get; private set; }
    /// <summary>
    /// The password exactly as typed, untrimmed; empty until confirmed.
    /// </summary>
    public string Secret { get; private set; } = "";

    public StockApprovalWindow(string reason, string error, IReadOnlyList<LoginTile> staff)
    {
        Ui.Base(this, "Stok yetersiz", 460);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text("Stok yetersiz — yetkili onayı", 19, true));
        // Removes the fixed prefix so only the specific detail shows under the heading; a reason
        // without that prefix is shown unchanged.
        var detail = Ui.Text(reason.Replace("Stok yetersiz — yetkili onayı gerekli: ", ""), 14);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 6, 0, 4);
        panel.Children.Add(detail);
        var info = Ui.Text("Satışın tamamlanması için yetkili personel onaylamalı. Onay işlem kayıtlarına yazılır.", 12.5);
        info.TextWrapping = TextWrapping.Wrap;
        info.Opacity = .75;
        panel.Children.Add(info);

        panel.Children.Add(new TextBlock { Text = "Onaylayan yetkili", Style = Ui.Res<Style>("FieldLabel") });
        var list = new ListBox { MaxHeight = 200, Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetName(list, "Onaylayan yetkili");
        // Orders owners first, managers second and everyone else third, then by display name
        // within each group; so manager "Zeynep" comes before cashier "Ali".
        foreach (var s in staff.OrderBy(s => s.Role == CalleLix.Domain.Role.Owner ? 0
                                            : s.Role == CalleLix.Domain.Role.Manager ? 1 : 2)
                               .ThenBy(s => s.DisplayName))
            list.Items.Add(new ListBoxItem
            {
                Content = s.DisplayName + "  ·  " + (s.Role == CalleLix.Domain.Role.Owner ? "İşletme sahibi"
                                                  : s.Role == CalleLix.Domain.Role.Manager ? "Yönetici" : "Kasiyer"),
                Tag = s, MinHeight = 48, FontSize = 15,
            });
        // Preselects the first row, which is an owner when the list has one; an empty staff list
        // leaves nothing selected and confirm then reports the missing choice.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        panel.Children.Add(list);

        panel.Children.Add(new TextBlock { Text = "PIN veya şifre", Style = Ui.Res<Style>("FieldLabel") });
        var secret = new PasswordBox { FontSize = 18, MinHeight = 48 };
        AutomationProperties.SetName(secret, "Yetkili PIN veya şifre");
        panel.Children.Add(secret);

        // Starts with the caller's error text, so a rejected earlier attempt can be shown on
        // reopening; later validation messages overwrite it.
        var err = Ui.Text(error, 13, true, "Danger"); err.TextWrapping = TextWrapping.Wrap;
        err.Margin = new Thickness(0, 8, 0, 0); panel.Children.Add(err);

        // Only the second element of the returned pair is wired, as the confirm button.
        var (_, ball) = Form.Buttons(panel, "Onayla ve satışı tamamla");
        ball.Click += (_, _) =>
        {
            // The `LoginTile` comes back from the item's `Tag`, set when the row was built.
            if (list.SelectedItem is not ListBoxItem { Tag: LoginTile approver })
            { err.Text = "Onaylayan yetkiliyi seçin."; return; }
            // Trimming is only used to reject blank or whitespace-only input; the stored secret
            // keeps the original spaces.
            if (secret.Password.Trim().Length == 0)
            { err.Text = "PIN veya şifre girin."; secret.Focus(); return; }
            ApproverId = approver.Id;
            Secret = secret.Password;
            // Setting `DialogResult` closes a window opened with `ShowDialog` and hands this
            // result back to the caller.
            DialogResult = true;
        };
        Content = panel;
        // Focus goes to the password box because an approver is usually already preselected.
        Loaded += (_, _) => secret.Focus();
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false; };
    }
}
