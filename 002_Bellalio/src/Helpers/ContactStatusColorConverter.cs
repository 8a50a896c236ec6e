/*
 * Provides WPF binding converters that turn the app's status enums and numeric layout values into
 * brushes, display strings, Visibility values, pixel widths and icon resource keys. The brush
 * converters take their result from ThemeResourceHelper.FindBrush, passing a theme key together
 * with a color string on every call. The converters keep no state between calls, and two of them
 * also expose a shared static Instance. Multi-value converters read fixed positions in the values
 * array, so the order of bindings in XAML must match the order each Convert expects. Every
 * ConvertBack throws NotSupportedException, so these converters only work in one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Bellalio.Models;

namespace Bellalio.Helpers
{
    /// <summary>
    /// Converte ContactStatus em uma cor de texto (Brush) para o avatar/status do contato.
    /// </summary>
    public class ContactStatusColorConverter : IValueConverter
    {
        /// <summary>
        /// Maps a contact status to a text brush. Any input that is not a ContactStatus, including
        /// null, gets the same TextHintBrush lookup as Unverified.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ContactStatus status)
            {
                // Invalid and Blocked resolve to the same ErrorBrush key, so the two states look
                // identical wherever this converter is used.
                Brush stateBrush = status switch
                {
                    // Semantic states -> state brushes (6-token palette)
                    ContactStatus.Valid => ThemeResourceHelper.FindBrush("SuccessBrush", "#198754"),
                    ContactStatus.Invalid => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
                    ContactStatus.Duplicate => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ContactStatus.Unverified => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0"),
                    ContactStatus.Blocked => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
                    ContactStatus.AlreadySent => ThemeResourceHelper.FindBrush("InfoBrush", "#3A7DC9"),
                    _ => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0")
                };

                return stateBrush;
            }

            return ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0");
        }

        /// <summary>
        /// Only one-way conversion is supported; a TwoWay binding through this converter would
        /// throw when the target pushes a value back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte ContactStatus em cor de fundo para badges/chips de contato.
    /// </summary>
    public class ContactStatusBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Background counterpart of ContactStatusColorConverter: each status gets a soft brush key
        /// that pairs with the text brush chosen there for the same state.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ContactStatus status)
            {
                // Unverified, the default arm and non-ContactStatus input all resolve to
                // HoverOverlayBrush, so an unknown value looks the same as Unverified.
                Brush stateBg = status switch
                {
                    // Semantic states -> state-soft brushes
                    ContactStatus.Valid => ThemeResourceHelper.FindBrush("StatusSuccessSoftBrush", "#E8F6EE"),
                    ContactStatus.Invalid => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
                    ContactStatus.Duplicate => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
                    ContactStatus.Unverified => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8"),
                    ContactStatus.Blocked => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
                    ContactStatus.AlreadySent => ThemeResourceHelper.FindBrush("StatusInfoSoftBrush", "#EBF2FA"),
                    _ => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8")
                };

                return stateBg;
            }

            return ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte valores multivalue (CurrentSection + Section do botão) em:
    /// - Brush de fundo (default)
    /// - Brush de texto (parameter="foreground")
    /// </summary>
    public class SectionActiveConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects values[0] to be the current section and values[1] to be the section this button
        /// stands for; the parameter picks whether a foreground or a background brush is returned.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two values, or either value not being an AppSection (for example an
            // unresolved binding), counts as inactive instead of throwing.
            var isActive = values.Length >= 2
                && values[0] is Models.AppSection current
                && values[1] is Models.AppSection target
                && current == target;

            // A null or non-string parameter falls back to "background". The comparison is ordinal
            // and case-sensitive, so "Foreground" also yields the background brushes.
            var isForeground = (parameter as string ?? "background") == "foreground";

            // Foreground and background form a pair: the active button gets PrimaryBrush behind
            // TextOnPrimaryBrush, while an inactive one gets PrimaryBrush text on the soft primary
            // background.
            if (isForeground)
            {
                // Texto do botão ativo usa o texto com contraste forte sobre o fundo primário.
                return isActive
                    ? ThemeResourceHelper.FindBrush("TextOnPrimaryBrush", "#F4F5FA")
                    : ThemeResourceHelper.FindBrush("PrimaryBrush", "#4549B8");
            }

            // Background: ativo = primary; inativo = soft primary
            return isActive
                ? ThemeResourceHelper.FindBrush("PrimaryBrush", "#4549B8")
                : ThemeResourceHelper.FindBrush("BrandPrimarySoftBrush", "#144549B8");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte ServerStatus em texto de status.
    /// </summary>
    public class ServerStatusConverter : IValueConverter
    {
        /// <summary>
        /// Maps each server status to a Portuguese label. The default arm returns the enum's own
        /// ToString, so a value with no arm shows its name or number.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ServerStatus status)
            {
                return status switch
                {
                    ServerStatus.Stopped => "Parado",
                    ServerStatus.Installing => "Instalando",
                    ServerStatus.Starting => "Iniciando",
                    ServerStatus.Running => "Rodando",
                    ServerStatus.WaitingForPairing => "Aguardando pareamento",
                    ServerStatus.Stopping => "Parando",
                    ServerStatus.Error => "Erro",
                    _ => status.ToString()
                };
            }
            // Input that is not a ServerStatus is shown through its own ToString, and null becomes
            // an empty string rather than null.
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Calcula a largura da barra de progresso baseado no valor atual, mínimo e máximo.
    /// </summary>
    public class ProgressBarWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects five values in this order: container width, Value, Minimum, Maximum and
        /// IsIndeterminate. Every invalid input returns 0.0 instead of throwing, so a bad binding
        /// collapses the bar rather than breaking layout.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A binding with fewer than five entries would otherwise fail on the index reads
            // below.
            if (values.Length < 5)
                return 0.0;

            // Validar e extrair o container width
            if (values[0] is not double containerWidth || 
                double.IsNaN(containerWidth) || 
                double.IsInfinity(containerWidth) ||
                containerWidth <= 0.0)
            {
                return 0.0;
            }

            // Checar se está em estado indeterminate
            if (values[4] is not bool isIndeterminate)
            {
                return 0.0;
            }
            
            // IsIndeterminate is checked before Value, Minimum and Maximum are read, so those
            // three may be unset while indeterminate. Example: a 200 px container returns 80 px.
            if (isIndeterminate)
            {
                // No modo indeterminate, retornar 40% da largura
                return containerWidth * 0.4;
            }

            // Validar e extrair Value, Minimum, Maximum
            if (values[1] is not double progressValue ||
                values[2] is not double minimum ||
                values[3] is not double maximum)
            {
                // Any of Value, Minimum or Maximum that is not a double (for example an unresolved
                // binding) collapses the bar to zero width.
                return 0.0;
            }

            // Validar contra NaN e Infinity
            if (double.IsNaN(progressValue) || double.IsInfinity(progressValue) ||
                double.IsNaN(minimum) || double.IsInfinity(minimum) ||
                double.IsNaN(maximum) || double.IsInfinity(maximum))
            {
                return 0.0;
            }

            // Example: container 200, Value 30, Minimum 10, Maximum 50 gives range 40 and progress
            // 0.5, so 100 px. Value 60 gives 1.25, which is clamped to 1 and returns 200. Value 5
            // clamps to 0.
            var range = maximum - minimum;
            // A zero or negative range would divide by zero or invert the bar, so it returns 0.0
            // instead.
            if (range <= 0)
            {
                return 0.0;
            }

            // Calcular progresso (0-1)
            var progress = (progressValue - minimum) / range;
            
            // Clamp entre 0 e 1
            progress = Math.Max(0, Math.Min(1, progress));
            
            // Calcular largura
            var result = containerWidth * progress;
            
            // Validar resultado
            if (double.IsNaN(result) || double.IsInfinity(result) || result < 0)
            {
                return 0.0;
            }
            
            // Because progress is clamped to the range 0 to 1, the result never exceeds
            // containerWidth; the Min only bounds it once more.
            return Math.Min(result, containerWidth);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        // Singleton instance para binding em XAML
        public static readonly ProgressBarWidthConverter Instance = new ProgressBarWidthConverter();
    }

    /// <summary>
    /// Calcula largura a partir de um percentual e de uma largura total.
    /// </summary>
    public class PercentWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// One shared instance is enough because Convert keeps no state between calls.
        /// </summary>
        public static readonly PercentWidthConverter Instance = new();

        /// <summary>
        /// Expects values[0] as a percentage on a 0–100 scale and values[1] as the total width. Any
        /// invalid entry returns 0.0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
                return 0.0;

            // Only NaN and Infinity are rejected here; negative and above-100 percentages are
            // handled by the checks after the multiplication.
            if (values[0] is not double percent || double.IsNaN(percent) || double.IsInfinity(percent))
                return 0.0;

            if (values[1] is not double totalWidth || double.IsNaN(totalWidth) || double.IsInfinity(totalWidth) || totalWidth <= 0)
                return 0.0;

            // Example: percent 25 and totalWidth 400 give 100. Percent 150 gives 600, which the
            // Min below caps at 400. Percent -10 gives -40, which returns 0.0.
            var width = totalWidth * (percent / 100.0);
            if (double.IsNaN(width) || double.IsInfinity(width) || width < 0)
                return 0.0;

            // Caps the width at totalWidth, so a percentage above 100 fills the container instead
            // of overflowing it.
            return Math.Min(width, totalWidth);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte ServerStatus em cor para indicadores visuais de status.
    /// </summary>
    public class StatusToColorConverter : IValueConverter
    {
        /// <summary>
        /// Maps server status to an indicator brush. Running is success, the in-between states and
        /// WaitingForPairing share WarningBrush, and Error uses ErrorBrush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ServerStatus status)
            {
                // Stopped has no arm of its own and falls to the TextHintBrush default, the same
                // brush used for non-ServerStatus input.
                Brush stateBrush = status switch
                {
                    // Semantic states -> state brushes (6-token palette)
                    ServerStatus.Running => ThemeResourceHelper.FindBrush("SuccessBrush", "#198754"),
                    ServerStatus.WaitingForPairing => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Starting => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Stopping => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Installing => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Error => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
                    _ => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0")
                };

                return stateBrush;
            }
            return ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte ServerStatus em cor de fundo para indicadores visuais de status.
    /// </summary>
    public class StatusToBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Background counterpart of StatusToColorConverter, using soft brush keys for the same
        /// status groups.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ServerStatus status)
            {
                // Only Running, WaitingForPairing, Starting, Stopping and Error have arms here;
                // Stopped, Installing and any other value fall to HoverOverlayBrush.
                Brush stateBg = status switch
                {
                    // Semantic states -> state-soft brushes
                    ServerStatus.Running => ThemeResourceHelper.FindBrush("StatusSuccessSoftBrush", "#E8F6EE"),
                    ServerStatus.WaitingForPairing => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
                    ServerStatus.Starting => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
                    ServerStatus.Stopping => ThemeResourceHelper.FindBrush("StatusWarningSoftBrush", "#FDF6E3"),
                    ServerStatus.Error => ThemeResourceHelper.FindBrush("StatusErrorSoftBrush", "#FCEAED"),
                    _ => ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8")
                };

                return stateBg;
            }
            // Input that is not a ServerStatus, null included, gets the same neutral background as
            // the default arm.
            return ThemeResourceHelper.FindBrush("HoverOverlayBrush", "#124549B8");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte ServerStatus para texto amigável ao usuário.
    /// Aliases: Stopped→"Offline", Running→"Online", Starting/Stopping/Installing→"Conectando",
    /// WaitingForPairing→"Aguardando QR Code", Error→"Com erro", default→value.ToString().
    /// </summary>
    public class ServerStatusToDisplayTextConverter : IValueConverter
    {
        /// <summary>
        /// Collapses the detailed server states into fewer user-facing labels. Starting, Stopping
        /// and Installing all read "Conectando", so the user cannot tell these three apart from the
        /// text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ServerStatus status)
            {
                return status switch
                {
                    ServerStatus.Running => "Online",
                    ServerStatus.Stopped => "Offline",
                    ServerStatus.Starting => "Conectando",
                    ServerStatus.Stopping => "Conectando",
                    ServerStatus.Installing => "Conectando",
                    ServerStatus.WaitingForPairing => "Aguardando QR Code",
                    ServerStatus.Error => "Com erro",
                    _ => status.ToString()
                };
            }
            // Non-enum input is shown through its ToString, and null becomes an empty string.
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// IMultiValueConverter para Texto: 3 bindings (ServerStatus, QrCodeText, ApiUrl).
    /// Regras: se ApiUrl null → "Não configurado"; se WaitingForPairing &amp; QrCodeText vazio → "Offline";
    /// caso contrário, mapeia via switch.
    /// </summary>
    public class BarStatusToDisplayTextMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects values[0] to be the ServerStatus, values[1] the QR code text and values[2] the
        /// API URL. The two rules are checked before the status switch, and their order decides the
        /// label.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than three values, or a first value that is not a ServerStatus, skips every
            // rule and reaches the "Offline" fallback at the end.
            if (values.Length >= 3 && values[0] is ServerStatus status)
            {
                // The 'as' cast turns a non-string value into null, which the pairing rule then
                // treats the same as an empty QR code.
                var qrCodeText = values[1] as string;
                // The URL is only tested for null. An empty string counts as configured, and so
                // does DependencyProperty.UnsetValue from an unresolved binding, because neither
                // is null.
                var apiUrl = values[2];

                // Rule 1: Se não configurado, sempre "Não configurado"
                if (apiUrl == null)
                    return "Não configurado";

                // Rule 2: WaitingForPairing sem QR code = "Offline"
                if (status == ServerStatus.WaitingForPairing && string.IsNullOrEmpty(qrCodeText))
                    return "Offline";

                // Caso contrário, usar switch único
                return status switch
                {
                    ServerStatus.Running => "Online",
                    ServerStatus.Stopped => "Offline",
                    ServerStatus.Starting => "Conectando",
                    ServerStatus.Stopping => "Conectando",
                    ServerStatus.Installing => "Conectando",
                    ServerStatus.WaitingForPairing => "Aguardando QR Code",
                    ServerStatus.Error => "Com erro",
                    _ => status.ToString()
                };
            }

            // Reached only when the status is missing or of another type, so the bar reads
            // "Offline" rather than showing nothing.
            return "Offline";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// IMultiValueConverter para Cor: 3 bindings (ServerStatus, QrCodeText, ApiUrl).
    /// Regras: se ApiUrl null → WarningBrush; se WaitingForPairing &amp; QrCodeText vazio → TextHintBrush;
    /// caso contrário, mapeia via switch.
    /// </summary>
    public class BarStatusToColorMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects the same three bindings as BarStatusToDisplayTextMultiConverter and applies the
        /// same two rules in the same order, so the color and the text of the bar stay in step.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 3 && values[0] is ServerStatus status)
            {
                var qrCodeText = values[1] as string;
                var apiUrl = values[2];

                // Rule 1: Se não configurado, avisa visualmente
                if (apiUrl == null)
                {
                    // A missing API URL wins over every status, so even Running shows
                    // WarningBrush, matching the "Não configurado" text.
                    return ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A");
                }

                // Rule 2: WaitingForPairing sem QR code = hint (offline)
                if (status == ServerStatus.WaitingForPairing && string.IsNullOrEmpty(qrCodeText))
                {
                    // WaitingForPairing with a null, empty or non-string QR value uses the hint
                    // brush, matching the "Offline" text for that case.
                    return ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0");
                }

                // Caso contrário, usar switch único
                Brush stateBrush = status switch
                {
                    // Semantic states -> state brushes (6-token palette)
                    ServerStatus.Running => ThemeResourceHelper.FindBrush("SuccessBrush", "#198754"),
                    ServerStatus.WaitingForPairing => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Starting => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Stopping => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Installing => ThemeResourceHelper.FindBrush("WarningBrush", "#C6950A"),
                    ServerStatus.Error => ThemeResourceHelper.FindBrush("ErrorBrush", "#C0324E"),
                    _ => ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0")
                };

                // The WaitingForPairing arm above is reached only when QR text is present, so that
                // state shows WarningBrush only once a code can be displayed.
                return stateBrush;
            }
            // Fallback for a short values array or a non-ServerStatus first value, matching the
            // text converter's "Offline".
            return ThemeResourceHelper.FindBrush("TextHintBrush", "#858BA0");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte uma URL em formato seguro para display (mantém apenas esquema, host e porta).
    /// Exemplo: "http://localhost:3000" -> "http://localhost:3000"
    /// Exemplo: "http://localhost:3000?limit=50&amp;offset=0" -> "http://localhost:3000"
    /// </summary>
    public class SafeUrlMaskConverter : IValueConverter
    {
        /// <summary>
        /// Rebuilds the URL from scheme, host and port only, so any path, query string or user info
        /// in the input never reaches the screen.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-string, empty and whitespace-only input all show the "(nenhum)"
            // placeholder.
            if (value is not string urlString || string.IsNullOrWhiteSpace(urlString))
                return "(nenhum)";

            // Tenta parsear como Uri
            if (Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            {
                // Omite a porta quando é a padrão do esquema
                var port = uri.Port;
                if ((uri.Scheme == "http" && port == 80) || (uri.Scheme == "https" && port == 443))
                {
                    return $"{uri.Scheme}://{uri.Host}";
                }

                return $"{uri.Scheme}://{uri.Host}:{port}";
            }

            // A string that does not parse as an absolute URI is returned unchanged, including any
            // query it contains.
            return urlString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Mostra cancel enquanto Sending|Paused|CloseRequested; botões mutuamente exclusivos via parameter pause/resume.
    /// </summary>
    public class SendStateCancelableConverter : IValueConverter
    {
        /// <summary>
        /// Returns Visibility for send-control buttons: "pause" and "resume" select a single
        /// button, and any other parameter answers for the cancel button.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not a SendingState hides the button, so an unset binding shows no send
            // controls.
            if (value is not SendingState state)
                return System.Windows.Visibility.Collapsed;

            // Lower-casing makes the parameter case-insensitive, so "Pause" and "PAUSE" both
            // match; null gives null and falls to the default arm.
            var paramStr = (parameter as string)?.ToLowerInvariant();

            // Pause shows only while Sending and resume only while Paused, so the two are never
            // visible together. Cancel stays visible in Sending, Paused and CloseRequested, and is
            // hidden in every other state.
            return paramStr switch
            {
                "pause" => (state == SendingState.Sending) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                "resume" => (state == SendingState.Paused) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                _ => (state == SendingState.Sending || state == SendingState.Paused || state == SendingState.CloseRequested)
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converte SendingStatus em texto legível para mensagens de log.
    /// </summary>
    public class SendingStatusTextConverter : IValueConverter
    {
        /// <summary>
        /// Maps the status of a single send to a Portuguese label for the log view; unlisted values
        /// use the enum's ToString.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SendingStatus status)
            {
                return status switch
                {
                    SendingStatus.Pending => "Pendente",
                    SendingStatus.Sent => "Enviado",
                    SendingStatus.Failed => "Falha",
                    SendingStatus.Skipped => "Ignorado",
                    _ => status.ToString()
                };
            }
            // Non-enum input is shown through its ToString, and null becomes an empty string.
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Maps an interface state to the name of an icon resource rather than to an icon object, so
    /// the binding target must look the key up itself.
    /// </summary>
    public class InterfaceStateToIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Implemented as a multi-value converter but reads only values[0]; any further
            // bindings only serve to re-run the conversion.
            if (values.Length >= 1 && values[0] is InterfaceState state)
            {
                // Some states share a key: NoContacts and NoContactsSelected both use IconUsers,
                // and ValidationError and SendPartiallyCompleted both use IconWarning.
                return state switch
                {
                    InterfaceState.Loading => "IconRefresh",
                    InterfaceState.NoInternet => "IconWifiOff",
                    InterfaceState.InstanceDisconnected => "IconPlug",
                    InterfaceState.NoInstances => "IconPackage",
                    InterfaceState.NoContacts => "IconUsers",
                    InterfaceState.NoContactsSelected => "IconUsers",
                    InterfaceState.MessageNotFilled => "IconFile",
                    InterfaceState.ValidationError => "IconWarning",
                    InterfaceState.SendStarted => "IconPlay",
                    InterfaceState.SendPaused => "IconPause",
                    InterfaceState.SendCancelled => "IconCancel",
                    InterfaceState.SendCompleted => "IconCheck",
                    InterfaceState.SendPartiallyCompleted => "IconWarning",
                    InterfaceState.UnexpectedError => "IconError",
                    InterfaceState.SessionExpired => "IconHelpCircle",
                    InterfaceState.UpdateAvailable => "IconDownload",
                    _ => "IconInfo"
                };
            }
            // An empty values array or a non-InterfaceState first value gets the same IconInfo key
            // as an unmapped state.
            return "IconInfo";
        }
        /// <summary>
        /// Like every converter here, conversion back to source values is not supported and throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
