/*
 * Shows renewal plans, creates a payment order for the plan the user clicks, and polls that order
 * until a valid license comes back. When the window loads, it fetches plans from the renewal
 * client. If that list is empty or the call throws, it uses the built-in retail plans instead.
 * Clicking a plan sends the device fingerprint, current token, client version and session id, then
 * shows the returned QR code and starts a two-second timer that drives PollAsync. A paid order
 * with a valid license is stored in Result and closes the dialog with true. Cancel closes it with
 * false, and closing always stops the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DouyinInteraction.Core.Licensing;

namespace DouyinInteraction.App;

public partial class RenewalWindow : Window
{
    private readonly IRenewalClient _renewalClient;
    private readonly Func<string> _deviceFingerprintProvider;
    private readonly Func<string> _currentTokenProvider;
    private readonly string _clientVersion;
    private readonly string _sessionId;
    private readonly DispatcherTimer _pollTimer;
    private RenewalOrderResult? _order;
    /// <summary>
    /// Set while a status request is in flight, so that timer ticks arriving during a slow request
    /// skip instead of overlapping.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// True only when fetching plans threw, not when the server returned an empty list; it changes
    /// the wording of order-creation errors.
    /// </summary>
    private bool _usingFallbackPlans;

    public RenewalWindow(
        IRenewalClient renewalClient,
        Func<string> deviceFingerprintProvider,
        Func<string> currentTokenProvider,
        string clientVersion,
        string sessionId)
    {
        _renewalClient = renewalClient;
        _deviceFingerprintProvider = deviceFingerprintProvider;
        _currentTokenProvider = currentTokenProvider;
        _clientVersion = clientVersion;
        _sessionId = sessionId;
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The timer does not wait for this async handler, so overlap is prevented by the _polling
        // flag inside PollAsync rather than by the timer.
        _pollTimer.Tick += async (_, _) => await PollAsync();
        InitializeComponent();
        // ConfigureAwait(true) here and below keeps continuations on the UI thread so the handlers
        // can touch controls after awaiting.
        Loaded += async (_, _) => await LoadPlansAsync();
        Closed += (_, _) => _pollTimer.Stop();
    }

    public LicenseValidationResult? Result { get; private set; }

    private async Task LoadPlansAsync()
    {
        try
        {
            var plans = await _renewalClient.GetPlansAsync(CancellationToken.None).ConfigureAwait(true);
            // An empty server list falls back silently, with no message and without setting
            // _usingFallbackPlans.
            BindPlans(plans.Count > 0 ? plans : RenewalPlanDefaults.RetailPlans);
        }
        catch (Exception exception)
        {
            _usingFallbackPlans = true;
            BindPlans(RenewalPlanDefaults.RetailPlans);
            EmptyPanelTextBlock.Text = "套餐服务暂不可用，已显示默认套餐。" + exception.Message;
        }
    }

    private void BindPlans(IReadOnlyList<RenewalPlanOption> plans)
    {
        PlansItemsControl.ItemsSource = plans
            .Select(plan => new PlanItem(plan))
            .ToList();
        PlansItemsControl.IsEnabled = true;
    }

    private async void Plan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PlanItem item })
        {
            return;
        }

        // The list stays disabled once an order exists and is re-enabled only if creation fails,
        // so only one order is created at a time.
        PlansItemsControl.IsEnabled = false;
        EmptyPanel.Visibility = Visibility.Collapsed;
        QrPanel.Visibility = Visibility.Visible;
        PaymentPanelBorder.Height = 360;
        StatusTextBlock.Text = "正在创建续费订单...";
        try
        {
            _order = await _renewalClient.CreateOrderAsync(
                item.Plan.Plan,
                _deviceFingerprintProvider(),
                _currentTokenProvider(),
                _clientVersion,
                _sessionId,
                CancellationToken.None).ConfigureAwait(true);
            QrImage.Source = new BitmapImage(_order.QrCodeUri);
            // The amount arrives in cents. For example, 1990 becomes 19.9 and 2000 becomes 20,
            // because the 0.## format drops trailing zeros.
            OrderTextBlock.Text = $"订单：{_order.OrderNo}    金额：￥{_order.AmountCents / 100d:0.##}";
            StatusTextBlock.Text = "请使用微信扫码支付，支付成功后会自动刷新授权";
            PlansItemsControl.Visibility = Visibility.Collapsed;
            // Polling starts only after an order exists; PollAsync returns at once while _order is
            // null.
            _pollTimer.Start();
        }
        catch (Exception exception)
        {
            StatusTextBlock.Text = _usingFallbackPlans
                ? "续费服务暂未开通或未更新：" + exception.Message
                : "创建续费订单失败：" + exception.Message;
            PlansItemsControl.Visibility = Visibility.Visible;
            PlansItemsControl.IsEnabled = true;
        }
    }

    private async Task PollAsync()
    {
        if (_order == null || _polling)
        {
            return;
        }

        _polling = true;
        try
        {
            var status = await _renewalClient.GetOrderStatusAsync(
                _order.Id,
                _deviceFingerprintProvider(),
                _sessionId,
                CancellationToken.None).ConfigureAwait(true);
            // Both conditions are required. A paid order whose license is missing or invalid keeps
            // polling and shows the payment-confirmed message.
            if (status.Status == "paid" && status.License?.Valid == true)
            {
                _pollTimer.Stop();
                Result = status.License;
                // Setting DialogResult closes a window shown with ShowDialog, and the caller then
                // reads Result.
                DialogResult = true;
                return;
            }

            StatusTextBlock.Text = status.Status == "paid"
                ? "支付已确认，正在刷新授权..."
                : "等待支付确认，系统会自动查询支付状态...";
        }
        catch
        {
            // Any failure is swallowed and the timer keeps running, so the next tick retries.
            StatusTextBlock.Text = "正在等待支付确认，网络波动时会继续重试...";
        }
        finally
        {
            // Reset in finally so that a failed request does not block later ticks.
            _polling = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Wraps a plan option for data binding. Label and PriceText are recomputed by
    /// RenewalPlanDisplay on each read.
    /// </summary>
    private sealed class PlanItem
    {
        public PlanItem(RenewalPlanOption plan)
        {
            Plan = plan;
        }

        public RenewalPlanOption Plan { get; }
        public string Label => RenewalPlanDisplay.Label(Plan);
        public string PriceText => RenewalPlanDisplay.PriceText(Plan);
    }
}
