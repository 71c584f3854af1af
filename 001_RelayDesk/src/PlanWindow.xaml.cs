/*
 * Shows the licence's plan, the saved account count and one status line, and enables the
 * subscribe, refresh and manage buttons from the licence flags. Refresh runs once at construction
 * and again on every Changed event of the licence. Each click only starts the matching licence
 * operation, and the window redraws only through Changed.
 */
using System.Windows;
using RelayDesk.Services;

namespace RelayDesk;

public partial class PlanWindow : Window
{
    private readonly SubscriptionLicense _license;
    private readonly int _accounts;

    internal PlanWindow(SubscriptionLicense license, int accounts)
    {
        _license = license;
        _accounts = accounts;
        InitializeComponent();
        _license.Changed += Refresh;
        // Unsubscribes so the license object no longer calls Refresh on a closed window.
        Closed += (_, _) => _license.Changed -= Refresh;
        Refresh();
    }

    void Refresh()
    {
        var plan = _license.IsPro ? "Pro" : "Free";
        // _accounts is fixed at construction, so the count and the free-limit message below don't
        // follow accounts added while the window is open.
        PlanSummary.Text = $"{plan} plan · {_accounts} {(_accounts == 1 ? "account" : "accounts")} saved";
        // Every button is disabled while the licence is busy, so no second operation can be
        // started from this window while one is running.
        SubscribeButton.IsEnabled = _license.BillingAvailable && !_license.IsPro && !_license.IsBusy;
        RefreshButton.IsEnabled = _license.CanRefresh && !_license.IsBusy;
        ManageButton.IsEnabled = _license.CanManage && !_license.IsBusy;
        // An error message outranks every other state, then busy, then the remaining states in
        // order.
        Status.Text = _license.Error ?? (_license.IsBusy ? "Contacting the licence service…" :
            !_license.BillingAvailable ? "Subscriptions are unavailable in this build." :
            _license.Pending ? "Finish Stripe Checkout. The Pro plan activates after Stripe confirms payment." :
            _license.IsPro ? "Your subscription is active. Manage billing or cancel through Stripe." :
            _accounts >= AccountPlan.FreeLimit ? "Your saved accounts are kept. To add another account, choose Pro." :
            "Stripe Checkout opens in your web browser.");
    }

    async void SubscribeClick(object sender, RoutedEventArgs e) => await _license.BeginCheckoutAsync();
    async void RefreshClick(object sender, RoutedEventArgs e) => await _license.RefreshAsync();
    async void ManageClick(object sender, RoutedEventArgs e) => await _license.OpenPortalAsync();
}
