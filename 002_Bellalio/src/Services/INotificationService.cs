using System.Collections.ObjectModel;
using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Servico de notificacoes do sino do header.
/// Expoe uma colecao observavel de notificacoes vigentes (vencimento pendente, em dia)
/// e um contador para o badge. Atualizado sob demanda pela view via <see cref="RefreshAsync"/>.
/// </summary>
public interface INotificationService
{
    /// <summary>Colecao observavel de notificacoes vigentes (liga no popup via ItemsSource).</summary>
    ObservableCollection<AppNotification> Notifications { get; }

    /// <summary>Quantidade total de notificacoes vigentes (usada no badge do sino).</summary>
    int Count { get; }

    /// <summary>Indica se ha alguma notificacao vigente (badge visivel quando true).</summary>
    bool HasNotifications { get; }

    /// <summary>
    /// Re-le <c>payment_records</c> da assinatura do usuario e atualiza a colecao.
    /// Seguro quando <c>AppSession.CurrentAssinaturaId</c> e nulo — apenas limpa a colecao
    /// sem lancar excecao.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);

    /// <summary>Limpa a colecao em memoria (chamado no logout, para nao vazar entre contas).</summary>
    void Clear();
}
