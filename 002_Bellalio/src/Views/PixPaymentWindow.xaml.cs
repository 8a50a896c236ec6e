/*
 * Issues or reuses a Pix charge through the payment service, shows its EMV code as text and as a
 * QR image, then polls once per second until the service reports the payment applied, closing with
 * DialogResult true. The flags _isProcessing and _isPolling gate both buttons, so a charge
 * request, a homologação simulation and polling never run at once. Any failure goes through
 * ResetToInitial, which clears _chargeReady so the next Pay click requests a charge again. On load
 * the window centers itself and decides whether the simulated-payment button is shown.
 */
using Bellalio.Models;
using Bellalio.Services;
using QRCoder;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Bellalio.Views;

public partial class PixPaymentWindow : Window
{
    private readonly IPaymentService _paymentService;
    private readonly PlanData _plano;
    private readonly int? _assinaturaId;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the flag checks in PollPaymentAsync never race
    /// with button handlers; it is stopped on Closed so no check starts after the window is gone.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// _isProcessing covers a charge request or simulation in flight, _isPolling runs from
    /// StartPolling until success or cancel, _chargeReady means a QR is on screen, and
    /// _isCheckingPayment covers one awaited status check.
    /// </summary>
    private bool _isProcessing;
    private bool _isPolling;
    private bool _chargeReady;
    private bool _isCheckingPayment;

    public PixPaymentWindow(IPaymentService paymentService, PlanData plano, int? assinaturaId = null)
    {
        InitializeComponent();
        _paymentService = paymentService;
        _plano = plano;
        _assinaturaId = assinaturaId;
        // The header shows the plan's name and value.
        DataContext = plano;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _pollTimer.Tick += PollTimer_Tick;
        Closed += (_, _) => _pollTimer.Stop();
        // Centering runs in Loaded rather than the constructor because ActualWidth and
        // ActualHeight are only measured once layout has run.
        Loaded += async (_, _) =>
        {
            CenterOnWorkArea();
            await LoadHomologacaoStateAsync();
        };
    }

    // Mostra o "Pago (homologação)" só quando cora.ambiente = homologacao.
    private async Task LoadHomologacaoStateAsync()
    {
        try
        {
            var isHomologacao = await _paymentService.IsCoraHomologacaoAsync();
            PaidSimButton.Visibility = isHomologacao ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Não foi possível consultar cora.ambiente; botão Pago permanece oculto");
            // Any failure to read the environment leaves the simulation unavailable.
            PaidSimButton.Visibility = Visibility.Collapsed;
        }
    }

    private async void PaidSim_Click(object sender, RoutedEventArgs e)
    {
        // A simulation is refused while a charge is being issued or payment is being polled.
        if (_isProcessing || _isPolling) return;

        _isProcessing = true;
        PaidSimButton.IsEnabled = false;
        PayButton.IsEnabled = false;
        LoadingBar.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Simulando pagamento (homologação)…";
        InfoPanel.Visibility = Visibility.Collapsed;

        try
        {
            var ok = await _paymentService.SimulatePaymentConfirmedAsync(_plano, _assinaturaId);
            if (ok)
            {
                CloseAsSuccess();
            }
            else
            {
                StatusText.Text = "Não foi possível aplicar a simulação de pagamento.";
                // keepStatus leaves the failure message visible while the buttons return to their
                // initial state.
                ResetToInitial(keepStatus: true);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao simular pagamento em homologação");
            StatusText.Text = "Erro ao simular o pagamento. Tente novamente.";
            ResetToInitial(keepStatus: true);
        }
        finally
        {
            // PaidSimButton is re-enabled in every outcome, while PayButton is left to
            // ResetToInitial or to the window closing.
            _isProcessing = false;
            PaidSimButton.IsEnabled = true;
        }
    }

    private void CenterOnWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Example: ActualWidth 500 on a work area 1920 wide starting at 0 gives Left = (1920 -
        // 500) / 2 = 710. Before layout, a NaN Height (auto-sized) falls back to MinHeight.
        var windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        var windowHeight = ActualHeight > 0
            ? ActualHeight
            : double.IsNaN(Height) ? MinHeight : Height;

        // Without a usable size the window keeps its current position.
        if (windowWidth <= 0 || windowHeight <= 0) return;

        Left = workArea.Left + (workArea.Width - windowWidth) / 2;
        Top = workArea.Top + (workArea.Height - windowHeight) / 2;
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        // PollPaymentAsync catches its own exceptions, so nothing escapes this async void handler.
        await PollPaymentAsync();
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing || _isPolling) return;

        // The first click issues the charge, which then starts polling by itself. With a charge
        // already shown, a click only resumes polling.
        if (!_chargeReady)
        {
            await StartChargeAsync();
            return;
        }

        StartPolling();
    }

    private async Task StartChargeAsync()
    {
        _isProcessing = true;
        PayButton.IsEnabled = false;
        LoadingBar.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Emitindo cobrança Pix…";
        InfoPanel.Visibility = Visibility.Collapsed;

        try
        {
            var charge = await _paymentService.GetOrCreateChargeAsync(_plano, _assinaturaId);
            // A blank EMV code counts as failure; ResetToInitial then clears _chargeReady.
            if (string.IsNullOrWhiteSpace(charge.PixEmv))
            {
                StatusText.Text = "Não foi possível obter o código Pix. Tente novamente.";
                ResetToInitial(keepStatus: true);
                return;
            }

            PixEmvTextBox.Text = charge.PixEmv;
            QrImage.Source = GenerateQrCodeImage(charge.PixEmv);
            QrPanel.Visibility = Visibility.Visible;
            _chargeReady = true;

            StatusText.Text = charge.Reutilizada
                ? "Cobrança existente reaproveitada. Pague via Pix e aguarde a baixa automática."
                : "Cobrança emitida. Pague via Pix e aguarde a baixa automática.";
            PayButton.Content = "Aguardar pagamento";
            PayButton.IsEnabled = false;

            StartPolling();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao emitir cobrança Pix");
            // An InvalidOperationException with a message has that message shown to the user as
            // is; any other error gets the generic text.
            StatusText.Text = ex is InvalidOperationException && !string.IsNullOrWhiteSpace(ex.Message)
                ? ex.Message
                : "Erro ao emitir a cobrança Pix. Verifique o cadastro e tente novamente.";
            ResetToInitial(keepStatus: true);
        }
        finally
        {
            // StartPolling has already set _isPolling by now, so the buttons stay gated after this
            // flag clears.
            _isProcessing = false;
        }
    }

    private void StartPolling()
    {
        // The guard makes repeated calls no-ops, so the timer is never started twice.
        if (_isPolling) return;
        _isPolling = true;

        PayButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        LoadingBar.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;
        StatusText.FontSize = 15;
        // A local brush is set here; ResetToInitial later restores the themed brush by resource
        // reference.
        StatusText.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("ErrorBrush");
        StatusText.Text = "Aguardando a confirmação do pagamento… A baixa é automática.";

        _pollTimer.Start();
        // The first check runs at once instead of waiting a second for the first tick. The task is
        // discarded because PollPaymentAsync handles its own errors.
        _ = PollPaymentAsync();
    }

    private async Task PollPaymentAsync()
    {
        // Ticks arrive every second, so a check that takes longer than that would otherwise
        // overlap the next one.
        if (!_isPolling || _isCheckingPayment) return;

        _isCheckingPayment = true;
        try
        {
            var applied = await _paymentService.CheckAndApplyPaymentAsync(_assinaturaId);
            // false means not paid yet, so polling continues on the next tick.
            if (!applied) return;

            CloseAsSuccess();
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the next tick tries again.
            Log.Warning(ex, "Falha ao consultar status do pagamento Pix");
        }
        finally
        {
            _isCheckingPayment = false;
        }
    }

    private void CloseAsSuccess()
    {
        // The timer stops first so no tick starts another check while the window closes.
        _pollTimer.Stop();
        _isPolling = false;

        LoadingBar.Visibility = Visibility.Collapsed;
        StatusText.Text = "Pagamento confirmado.";
        StatusText.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("SuccessBrush");

        try
        {
            // Setting DialogResult throws InvalidOperationException on a window not shown as a
            // dialog. The catch falls back to a plain Close.
            if (IsVisible)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                Close();
            }
        }
        catch (InvalidOperationException)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao fechar janela de pagamento Pix após confirmação");
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _pollTimer.Stop();
        _isPolling = false;
        // Same as on success: DialogResult only applies when the window was shown as a dialog.
        try { DialogResult = false; } catch (InvalidOperationException) { }
        Close();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var emv = PixEmvTextBox.Text;
        // Nothing is copied before a charge exists; a clipboard failure is only logged.
        if (string.IsNullOrWhiteSpace(emv)) return;
        try { Clipboard.SetText(emv); }
        catch (Exception ex) { Log.Warning(ex, "Erro ao copiar código Pix para a área de transferência"); }
    }

    private void ResetToInitial(bool keepStatus = false)
    {
        _chargeReady = false;
        QrPanel.Visibility = Visibility.Collapsed;
        LoadingBar.Visibility = Visibility.Collapsed;

        PayButton.Content = "Pagar";
        PayButton.IsEnabled = true;
        InfoPanel.Visibility = Visibility.Visible;
        StatusText.FontSize = 13;
        // SetResourceReference replaces the local brush set by StartPolling or CloseAsSuccess and
        // follows later changes to the resource.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        if (!keepStatus)
        {
            StatusText.Visibility = Visibility.Collapsed;
        }
    }

    private static BitmapImage? GenerateQrCodeImage(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;

        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M, forceUtf8: false);
            var qrCode = new PngByteQRCode(qrData);
            // 10 pixels per QR module.
            var qrBytes = qrCode.GetGraphic(10);

            var image = new BitmapImage();
            using (var stream = new MemoryStream(qrBytes))
            {
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream
                // afterwards is fine. Freeze makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao gerar imagem do QR Code Pix");
            // A null result leaves the QR area empty, while the EMV text can still be copied.
            return null;
        }
    }
}
